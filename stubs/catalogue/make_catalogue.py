# Sample data for running and testing the preview here: builds the signed sample catalogue from the
# sample packages (stubs/sample/make_package.py) into OUT: Content/<sha256>.zip for each release,
# Catalog.xml as PreviewCatalog.Load reads it, and Catalog.sig, signed over Catalog.xml's exact bytes
# (RSA-3072, SHA-256) with the stand-in key PrivateKey.pem. With "library", OUT is the stand-in
# service's root (stubs/service/serve.py) instead: software/minelia/content/<sha256>.zip and the
# library's catalogue software/minelia/library/catalog.xml (LibraryCatalog.Parse's form, sequence
# SEQUENCE, 1 unless given) with catalog.sig. Usage: make_catalogue.py SAMPLE OUT [library [SEQUENCE]]
import base64, hashlib, os, shutil, subprocess, sys
from xml.sax.saxutils import escape, quoteattr

sample, out = sys.argv[1], sys.argv[2]
library = sys.argv[3:4] == ['library']
content, listing = (os.path.join(out, 'software/minelia/content'), os.path.join(out, 'software/minelia/library')) if library else (os.path.join(out, 'Content'), out)
os.makedirs(content, exist_ok=True)
os.makedirs(listing, exist_ok=True)
releases = []
for version in ('1.0', '1.1'):
    folder = os.path.join(sample, 'package-' + version)
    payload = open(os.path.join(folder, 'Payload.zip'), 'rb').read()
    digest = hashlib.sha256(payload).hexdigest()
    shutil.copyfile(os.path.join(folder, 'Payload.zip'), os.path.join(content, digest + '.zip'))
    manifest = base64.b64encode(open(os.path.join(folder, 'Package.xml'), 'rb').read()).decode('ascii')
    notices = 'Lantern Road translation %s: sample data for trying the preview.\nThe sample game and its texts are made up for this purpose.' % version
    releases.append('<Release id=%s sha256="%s" bytes="%d"><PackageXml>%s</PackageXml>%s</Release>' % (quoteattr('lantern-road-' + version), digest, len(payload), manifest, '' if library else '<Notices>%s</Notices>' % escape(notices)))
catalog = os.path.join(listing, 'catalog.xml' if library else 'Catalog.xml')
top = 'schema="minelia-library-catalog-v1" sequence="%s"' % (sys.argv[4] if len(sys.argv) > 4 else '1') if library else 'schema="minelia-unified-local-preview-v1"'
open(catalog, 'wb').write(('<?xml version="1.0" encoding="utf-8"?>\n<MineLiaCatalog %s>\n' % top + '\n'.join(releases) + '\n</MineLiaCatalog>\n').encode('utf-8'))
key = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'PrivateKey.pem')
subprocess.run(['openssl', 'dgst', '-sha256', '-sign', key, '-out', catalog[:-3] + 'sig', catalog], check=True)
