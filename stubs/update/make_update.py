# Stand-in release for running the application update here: builds a 0.5.1 library from these same
# sources (copied, with every "0.5.0" of the sources, the release notes and the project raised to
# 0.5.1), packs MineLia.exe, MineLia.exe.config (exactly ApplicationUpdateTransaction.Configuration)
# and "ابدأ هنا.txt" into software/minelia/library/0.5.1/MineLia-0.5.1.zip under OUT, the stand-in
# service's root (stubs/service/serve.py), and writes software/minelia/library/update.xml in the form
# ApplicationUpdate.Parse checks, with update.sig signed over its exact bytes (RSA-3072, SHA-256) by
# the stand-in key stubs/catalogue/PrivateKey.pem. Usage: make_update.py OUT
import datetime, hashlib, os, re, shutil, subprocess, sys, tempfile, zipfile
from xml.sax.saxutils import escape

repo = os.path.dirname(os.path.dirname(os.path.dirname(os.path.abspath(__file__))))
out = os.path.join(os.path.abspath(sys.argv[1]), 'software/minelia/library')
version = '0.5.1'
changes = ['نسخة 0.5.1 تجريبية لتجربة تحديث التطبيق مع الخدمة البديلة.', 'لم يتغير فيها غير رقم الإصدار؛ مكتبتك وملفات تعريبك كما هي.']
configuration = '<?xml version="1.0"?><configuration><startup><supportedRuntime version="v4.0" sku=".NETFramework,Version=v4.8"/></startup></configuration>'
work = tempfile.mkdtemp(prefix='minelia-update-')
try:
    for name in ('src', 'Library', 'Directory.Build.props', 'stubs.targets', 'stubs/catalogue/PublicKey.xml', 'stubs/user32.c'):
        source, target = os.path.join(repo, name), os.path.join(work, name)
        os.makedirs(os.path.dirname(target), exist_ok=True)
        shutil.copytree(source, target, ignore=shutil.ignore_patterns('bin', 'obj')) if os.path.isdir(source) else shutil.copyfile(source, target)
    for folder, _, files in os.walk(work):
        for name in files:
            if name.endswith(('.cs', '.csproj')):
                path = os.path.join(folder, name)
                text = open(path, encoding='utf-8').read()
                open(path, 'w', encoding='utf-8').write(text.replace('0.5.0', version))
    open(os.path.join(work, 'Library/Library.ReleaseNotes.xml'), 'w', encoding='utf-8').write('<?xml version="1.0" encoding="utf-8"?>\n<ReleaseNotes version="%s">\n' % version + ''.join('  <Change>%s</Change>\n' % escape(c) for c in changes) + '</ReleaseNotes>\n')
    build = os.path.join(work, 'out')
    subprocess.run(['dotnet', 'build', os.path.join(work, 'Library/Library.csproj'), '-nologo', '-v', 'q', '-nodeReuse:false', '-p:UsesService=false', '-p:UsesSample=false', '-o', build], check=True)
    binary = open(os.path.join(build, 'MineLia.exe'), 'rb').read()
    config = configuration.encode('utf-8')
    archive = os.path.join(out, version, 'MineLia-%s.zip' % version)
    os.makedirs(os.path.dirname(archive), exist_ok=True)
    with zipfile.ZipFile(archive, 'w', zipfile.ZIP_DEFLATED) as z:
        z.writestr('MineLia.exe', binary)
        z.writestr('MineLia.exe.config', config)
        z.writestr('ابدأ هنا.txt', 'افتح MineLia.exe لتبدأ مكتبة التعريبات.\n'.encode('utf-8'))
finally:
    shutil.rmtree(work)
packed = open(archive, 'rb').read()
sha = lambda data: hashlib.sha256(data).hexdigest()
issued = datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)
stamp = lambda moment: moment.strftime('%Y-%m-%dT%H:%M:%SZ')
update = os.path.join(out, 'update.xml')
open(update, 'wb').write(('<?xml version="1.0" encoding="utf-8"?>\n<MineLiaApplicationUpdate schema="minelia-application-update-v1" version="%s" issued="%s" expires="%s" archiveBytes="%d" archiveSha256="%s" binaryBytes="%d" binarySha256="%s" configBytes="%d" configSha256="%s">\n<Changes>%s</Changes>\n</MineLiaApplicationUpdate>\n' % (
    version, stamp(issued), stamp(issued + datetime.timedelta(days=365)), len(packed), sha(packed), len(binary), sha(binary), len(config), sha(config), ''.join('<Change>%s</Change>' % escape(c) for c in changes))).encode('utf-8'))
subprocess.run(['openssl', 'dgst', '-sha256', '-sign', os.path.join(repo, 'stubs/catalogue/PrivateKey.pem'), '-out', update[:-3] + 'sig', update], check=True)
