# Build step of the installer: writes image + zip + zip length (Int64, little endian) + "MLPAYLD1".
import struct, sys
image, payload, output = sys.argv[1:4]
data = open(payload, 'rb').read()
body = open(image, 'rb').read()
open(output, 'wb').write(body + data + struct.pack('<q', len(data)) + b'MLPAYLD1')
