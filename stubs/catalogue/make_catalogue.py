# Sample data for running and testing the preview here: builds the signed sample catalogue from the
# sample packages (stubs/sample/make_package.py) into OUT: Content/<sha256>.zip for each release,
# Catalog.xml as PreviewCatalog.Load reads it, and Catalog.sig, signed over Catalog.xml's exact bytes
# (RSA-3072, SHA-256) with the stand-in key PrivateKey.pem. Usage: make_catalogue.py SAMPLE OUT
import base64, hashlib, os, shutil, subprocess, sys
from xml.sax.saxutils import escape, quoteattr

sample, out = sys.argv[1], sys.argv[2]
os.makedirs(os.path.join(out, 'Content'), exist_ok=True)
releases = []
for version in ('1.0', '1.1'):
    folder = os.path.join(sample, 'package-' + version)
    payload = open(os.path.join(folder, 'Payload.zip'), 'rb').read()
    digest = hashlib.sha256(payload).hexdigest()
    shutil.copyfile(os.path.join(folder, 'Payload.zip'), os.path.join(out, 'Content', digest + '.zip'))
    manifest = base64.b64encode(open(os.path.join(folder, 'Package.xml'), 'rb').read()).decode('ascii')
    notices = 'Lantern Road translation %s: sample data for trying the preview.\nThe sample game and its texts are made up for this purpose.' % version
    releases.append('<Release id=%s sha256="%s" bytes="%d"><PackageXml>%s</PackageXml><Notices>%s</Notices></Release>' % (quoteattr('lantern-road-' + version), digest, len(payload), manifest, escape(notices)))
catalog = os.path.join(out, 'Catalog.xml')
open(catalog, 'wb').write(('<?xml version="1.0" encoding="utf-8"?>\n<MineLiaCatalog schema="minelia-unified-local-preview-v1">\n' + '\n'.join(releases) + '\n</MineLiaCatalog>\n').encode('utf-8'))
key = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'PrivateKey.pem')
subprocess.run(['openssl', 'dgst', '-sha256', '-sign', key, '-out', os.path.join(out, 'Catalog.sig'), catalog], check=True)
