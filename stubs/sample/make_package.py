# Sample data for running and testing the installer here: writes a small fake Unity game
# ("Lantern Road") into OUT/game and, made from it, two translation packages (1.0 and 1.1) into
# OUT/package-<version>/ (Package.xml + Payload.zip). One file is replaced whole, one through a
# copy-insert-v1 Delta recipe, so both install paths run. Usage: make_package.py OUT
import hashlib, io, os, struct, sys, zipfile
from xml.sax.saxutils import quoteattr

out = sys.argv[1]
sha = lambda b: hashlib.sha256(b).hexdigest()
game = {
    'LanternRoad.exe': b'MZ' + b'\0' * 62 + b'Lantern Road sample executable\n',
    'LanternRoad_Data/globalgamemanagers': b'sample unity global game managers\n' * 4,
    'LanternRoad_Data/app.info': b'Night Owl Works\nLantern Road',
    'LanternRoad_Data/StreamingAssets/text.txt': b'Welcome, traveller.\nThe road is long.\n',
    'LanternRoad_Data/resources.assets': bytes(range(256)) * 16,
}
for path, data in game.items():
    target = os.path.join(out, 'game', path)
    os.makedirs(os.path.dirname(target), exist_ok=True)
    open(target, 'wb').write(data)

def delta(source, insert_at, literal):
    ops = struct.pack('<bqq', 1, 0, insert_at) + struct.pack('<bq', 2, len(literal)) + literal + struct.pack('<bqq', 1, insert_at, len(source) - insert_at)
    return b'APDELTA1' + struct.pack('<qqi', len(source), len(source) + len(literal), 3) + ops

def package(version, text):
    exe, assets, textfile = game['LanternRoad.exe'], game['LanternRoad_Data/resources.assets'], text.encode('utf-8')
    recipe = delta(assets, 1024, ('خط عربي ' + version).encode('utf-8'))
    patched = assets[:1024] + ('خط عربي ' + version).encode('utf-8') + assets[1024:]
    files = [('LanternRoad_Data/StreamingAssets/text.txt', textfile, game['LanternRoad_Data/StreamingAssets/text.txt'], None),
             ('LanternRoad_Data/resources.assets', patched, assets, recipe)]
    x = ['<Package schema="minelia-installer-package-v1" id="lantern-road-%s" gameId="lantern-road" gameName="ﻃﺮﻳﻖ ﺍﻟﻔﻮﺍﻧﻴﺲ" gameVersion="1.2" patchVersion="%s" executable="LanternRoad.exe" steamAppId="480999" steamFolder="Lantern Road">' % (version, version),
         '<CompletionHint>شغّل اللعبة من ستيم واستمتع بالتعريب.</CompletionHint>', '<Files>']
    for path, new, old, recipe_bytes in files:
        if recipe_bytes is None:
            x.append('<File path=%s bytes="%d" sha="%s"/>' % (quoteattr(path), len(new), sha(new)))
        else:
            x.append('<File path=%s archivePath=%s bytes="%d" sha="%s"><Delta format="copy-insert-v1" bytes="%d" sha="%s" sourceBytes="%d" sourceSha="%s"/></File>' % (quoteattr(path), quoteattr(path + '.delta'), len(new), sha(new), len(recipe_bytes), sha(recipe_bytes), len(old), sha(old)))
    x.append('</Files><Identity><File path="LanternRoad_Data/globalgamemanagers" sha="%s"/></Identity><Sources>' % sha(game['LanternRoad_Data/globalgamemanagers']))
    for source, pick in (('steam-1.2', 2), ('installed', 1)):
        x.append('<Source id="%s">' % source + ''.join('<File path=%s sha="%s"/>' % (quoteattr(f[0]), sha(f[pick])) for f in files) + '<Executable sha="%s"/></Source>' % sha(exe))
    x.append('</Sources><Discovery><File path="LanternRoad_Data/globalgamemanagers"/><UnityInfo path="LanternRoad_Data/app.info" company="Night Owl Works" product="Lantern Road"/></Discovery><Processes><Process name="LanternRoad"/></Processes></Package>')
    folder = os.path.join(out, 'package-' + version)
    os.makedirs(folder, exist_ok=True)
    open(os.path.join(folder, 'Package.xml'), 'w', encoding='utf-8').write('<?xml version="1.0" encoding="utf-8"?>\n' + '\n'.join(x) + '\n')
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, 'w', zipfile.ZIP_DEFLATED) as archive:
        for path, new, old, recipe_bytes in files:
            info = zipfile.ZipInfo(path + ('.delta' if recipe_bytes else ''), (2020, 1, 1, 0, 0, 0))
            archive.writestr(info, recipe_bytes or new, zipfile.ZIP_DEFLATED)
    open(os.path.join(folder, 'Payload.zip'), 'wb').write(buffer.getvalue())

package('1.0', 'أهلًا أيها المسافر.\nالطريق طويل.\n')
package('1.1', 'أهلًا بك أيها المسافر.\nالطريق طويل، فاحمل فانوسك.\n')
