/*
 * Builds a validated Package for a game folder, either from a template that already lists its
 * Sources or by recording the folder's current file hashes in a baseline file saved inside the
 * game folder and reused on later runs. A named mutex keyed by game id and folder stops two
 * preparations of the same folder from running at once. The first capture checks the executable's
 * leading bytes, the required discovery files and any Xbox disc headers. It then records each
 * patch target's present hash or absence next to the hashes expected after install, and runs
 * Engine verification before writing the record through a temporary file. SpaceRequirements
 * estimates free space for installing or restoring, and XboxIdentity reads big-endian XEX header
 * fields to confirm title and disc order.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Schema;

namespace SolteBex.Unified {
	public static class RecipientBaseline {
		public static Package Prepare(XDocument template, string root, Func<Stream> payload) {
			if (template == null || template.Root == null) throw new InvalidDataException("تعريف التعريب مفقود.");
			// Normalising to a full path without a trailing separator keeps the mutex name and the
			// saved root attribute stable; a bare drive such as C:\ trims to "C:" and is then
			// rejected by the length check.
			root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
			Engine.NoLinks(root);
			// The second character must be a colon, so UNC and relative forms never pass; where '/' is the
			// separator, an absolute path starts with it instead.
			if (root.Length < 3 || root[1] != ':' && (root[0] != '/' || Path.DirectorySeparatorChar != '/') || !Directory.Exists(root)) throw new IOException("اختَر مجلد لعبة محليًا.");

			// A template that already carries Sources is used as given, and only the presence of
			// its executable is checked.
			if (template.Root.Element("Sources") != null) {
				Package package = new Package(new XDocument(template), payload);
				if (!File.Exists(Engine.Safe(root, package.Executable))) throw new IOException("اختَر مجلد اللعبة الذي يحتوي ملف تشغيلها.");
				return package;
			}

			string id = (string)template.Root.Attribute("gameId");
			string version = (string)template.Root.Attribute("patchVersion");
			// Both values become part of the file name and mutex name, so they are limited to a
			// small character set and length.
			if (!Regex.IsMatch(id ?? "", "^[a-z0-9][a-z0-9-]{0,63}$") || !Regex.IsMatch(version ?? "", "^[A-Za-z0-9][A-Za-z0-9._-]{0,31}$")) throw new InvalidDataException("هوية التعريب غير صالحة.");
			string baseline = Engine.Safe(root, ".MineLia-captured-v1-" + id + "-" + version + ".xml");
			string templateHash = Fingerprint(template);
			// The folder is upper-cased before hashing so paths that differ only in case share one
			// mutex.
			using (Mutex mutex = new Mutex(false, "Local\\MineLia-" + id + "-" + Engine.HashText(root.ToUpperInvariant()))) {
				bool owned;
				// WaitOne(0) does not wait, so a second instance fails at once; an abandoned mutex
				// is treated as acquired.
				try { owned = mutex.WaitOne(0); } catch (AbandonedMutexException) { owned = true; }
				if (!owned) throw new IOException("توجد عملية تثبيت أخرى لهذه اللعبة.");
				try {
					// An existing record wins and nothing is recaptured, so hashes taken before
					// patching survive later runs.
					if (File.Exists(baseline)) {
						XDocument saved;
						using (FileStream input = File.OpenRead(baseline)) saved = Package.ReadXml(input);
						// Any mismatch stops the run instead of overwriting the record, because
						// the record is what a restore depends on.
						if (saved.Root == null || saved.Root.Name != "CapturedRecipient" || (string)saved.Root.Attribute("schema") != "minelia-captured-recipient-v1" || (string)saved.Root.Attribute("templateSha256") != templateHash || !string.Equals((string)saved.Root.Attribute("root"), root, StringComparison.OrdinalIgnoreCase) || saved.Root.Elements().Count() != 1 || saved.Root.Element("Package") == null) throw new InvalidDataException("سجل الاسترجاع لا يطابق هذا التعريب. احتفظ به ولا تحذفه.");
						XDocument capturedTemplate = new XDocument(new XElement(saved.Root.Element("Package")));
						XDocument reference = new XDocument(capturedTemplate);
						reference.Root.Element("Sources").Remove();
						// The stored Package with its added Sources removed must fingerprint like
						// the incoming template, which detects edits to the saved definition.
						if (Fingerprint(reference) != templateHash) throw new InvalidDataException("تغير تعريف الاسترجاع المحفوظ.");
						return new Package(capturedTemplate, payload);
					}

					XDocument definition = new XDocument(template);
					XElement manifest = definition.Root;
					string executable = (string)manifest.Attribute("executable");
					CheckMarker(Engine.Safe(root, executable), (string)manifest.Attribute("targetKind") == "xbox360");
					foreach (XElement file in manifest.Element("Discovery").Elements("File")) {
						if (!File.Exists(Engine.Safe(root, (string)file.Attribute("path")))) throw new IOException("هذا المجلد لا يحتوي على ملفات اللعبة المطلوبة.");
					}
					foreach (XElement xex in manifest.Element("Discovery").Elements("Xex")) XboxIdentity.Verify(Engine.Safe(root, (string)xex.Attribute("path")), (string)xex.Attribute("titleId"), (int)xex.Attribute("disc"), (int)xex.Attribute("total"));

					// The executable is hashed before any target is examined; this value becomes
					// the recipient's executable hash.
					string baselineExe = Engine.HashFile(Engine.Safe(root, executable));
					XElement recipient = new XElement("Source", new XAttribute("id", "captured-recipient")), installed = new XElement("Source", new XAttribute("id", "installed"));
					bool complete = true;
					foreach (XElement file in manifest.Element("Files").Elements("File")) {
						string relative = (string)file.Attribute("path"), current = Engine.Safe(root, relative);
						if (Directory.Exists(current)) throw new IOException("يوجد مجلد مكان ملف تعريب.");
						XElement expected = new XElement("File", new XAttribute("path", relative));
						if (File.Exists(current)) expected.Add(new XAttribute("sha", Engine.HashFile(current)));
						else expected.Add(new XAttribute("absent", "true"));
						// complete stays true only while every target exists with the template's
						// hash; for example, one missing target of two makes it false and capture
						// goes on.
						complete &= !Package.IsAbsent(expected) && Package.Expected(expected) == (string)file.Attribute("sha");
						recipient.Add(expected);
						installed.Add(new XElement("File", new XAttribute("path", relative), new XAttribute("sha", (string)file.Attribute("sha"))));
					}
					// A fully patched folder with no record cannot yield original hashes, so the
					// run is refused.
					if (complete) throw new IOException("التعريب موجود بالفعل، ولا يوجد سجل استرجاع من هذا التطبيق. لم تتغير ملفات اللعبة.");
					recipient.Add(new XElement("Executable", new XAttribute("sha", baselineExe)));
					XElement installedFile = manifest.Element("Files").Elements("File").SingleOrDefault(f => (string)f.Attribute("path") == executable);
					// If the executable is itself a patch target, the installed hash is the
					// patched one; otherwise it stays the captured hash.
					installed.Add(new XElement("Executable", new XAttribute("sha", installedFile == null ? baselineExe : (string)installedFile.Attribute("sha"))));
					manifest.Add(new XElement("Sources", recipient, installed));

					Package validated = new Package(definition, payload);
					// Verification runs before anything is written, so a failed check leaves no
					// record behind.
					new Engine(validated, null, null).VerifyGame(root);
					XDocument store = new XDocument(new XElement("CapturedRecipient", new XAttribute("schema", "minelia-captured-recipient-v1"), new XAttribute("templateSha256", templateHash), new XAttribute("root", root), new XElement(definition.Root)));
					string temporary = baseline + ".new-" + Guid.NewGuid().ToString("N");
					// CreateNew with a random suffix never reuses a leftover file, and Flush(true)
					// writes to disk before the move.
					using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { store.Save(output); output.Flush(true); }
					// The record only appears under its final name once it has been fully written.
					File.Move(temporary, baseline);
					return validated;
				} finally {
					mutex.ReleaseMutex();
				}
			}
		}

		public static string Fingerprint(XDocument document) { return Engine.HashText(Canonical(document.Root).ToString(SaveOptions.DisableFormatting)); }
		/// <summary>
		/// Attributes are sorted ordinally by name and leaf elements keep only their text value, so
		/// attribute order and formatting do not change the fingerprint.
		/// </summary>
		static XElement Canonical(XElement element) { return new XElement(element.Name, element.Attributes().OrderBy(a => a.Name.ToString(), StringComparer.Ordinal).Select(a => new XAttribute(a)), element.HasElements ? (object)element.Elements().Select(Canonical) : element.Value); }

		static void CheckMarker(string path, bool xbox) {
			using (FileStream input = File.OpenRead(path)) {
				byte[] head = new byte[4];
				// Files shorter than four bytes are rejected before the marker check.
				if (input.Read(head, 0, 4) != 4) throw new IOException("ملف تشغيل اللعبة غير مكتمل.");
				// For xbox360 targets the first four bytes must read XEX2 in ASCII; otherwise the
				// first two bytes must be 0x4D and 0x5A.
				if (xbox ? System.Text.Encoding.ASCII.GetString(head) != "XEX2" : head[0] != 0x4D || head[1] != 0x5A) throw new IOException("ملف تشغيل اللعبة غير صالح لهذا التعريب.");
			}
		}
	}

	public static class SpaceRequirements {
		/// <summary>
		/// Doubles both sizes and adds 64 MiB; for example, a 100 MiB payload and 50 MiB of
		/// originals need 364 MiB.
		/// </summary>
		public static long Required(long payloadBytes, long originalBytes) {
			if (payloadBytes < 0 || originalBytes < 0) throw new ArgumentOutOfRangeException();
			return checked(payloadBytes * 2L + originalBytes * 2L + 64L * 1048576L);
		}

		/// <summary>
		/// available, when given, receives the drive that holds root (Engine.Drive) and returns its
		/// free bytes; otherwise DriveInfo is asked.
		/// </summary>
		public static void Validate(Package package, string root, bool restoring, Func<string, long> available = null) {
			if (string.IsNullOrWhiteSpace(root) || root.Length < 3 || (!char.IsLetter(root[0]) || root[1] != ':' || root[2] != '\\') && (root[0] != '/' || Path.DirectorySeparatorChar != '/')) throw new IOException("اختَر مجلد اللعبة على قرص محلي.");
			Engine.NoLinks(root);
			// Every package file must carry a bytes attribute, since the long cast does not accept
			// a missing one.
			long payload = package.Files.Sum(f => (long)f.Attribute("bytes")), original = 0;
			foreach (XElement file in package.Files) {
				// When restoring, sizes come from the copies under BackupName/original, otherwise
				// from the current game files; absent files add nothing.
				string path = (string)file.Attribute("path"), measured = Engine.Safe(root, restoring ? package.BackupName + "/original/" + path : path);
				if (File.Exists(measured)) original = checked(original + new FileInfo(measured).Length);
			}
			// Restoring counts no payload, so only twice the original size plus 64 MiB is
			// required.
			long required = Required(restoring ? 0 : payload, original), free = available == null ? new DriveInfo(Engine.Drive(Path.GetFullPath(root))).AvailableFreeSpace : available(Engine.Drive(Path.GetFullPath(root)));
			// The message rounds up to whole gigabytes, so 1.2 GiB is shown as 2.
			if (free < required) throw new IOException("المساحة الحرة لا تكفي للتحضير ونسخة الرجوع. تحتاج تقريبًا " + Math.Ceiling(required / 1073741824.0).ToString("0") + " GB على قرص اللعبة. لم تتغير ملفاتك.");
		}
	}

	public static class XboxIdentity {
		public static void Verify(string path, string title, int disc, int total) {
			// The title must be eight uppercase hex digits, and 1 ≤ disc ≤ total ≤ 9.
			if (!Regex.IsMatch(title ?? "", "^[0-9A-F]{8}$") || disc < 1 || total < disc || total > 9) throw new InvalidDataException("تعريف قرص المحاكي غير صالح.");
			Engine.NoLinks(path);
			using (FileStream stream = File.OpenRead(path))
			using (BinaryReader reader = new BinaryReader(stream)) {
				if (stream.Length < 24 || System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != "XEX2") throw new IOException("ملف قرص Xbox 360 غير صالح.");
				// The big-endian entry count sits at byte 20, and eight-byte entries follow from
				// byte 24.
				stream.Position = 20;
				uint count = Big(reader);
				// The table must fit in the file; for example, a count of 3 needs at least 48
				// bytes.
				if (count < 1 || count > 4096 || 24UL + count * 8UL > (ulong)stream.Length) throw new InvalidDataException("ترويسة XEX غير صالحة.");
				long offset = -1;
				// Only the entry with id 262150 is used, and its value is taken as an offset; a
				// second such entry is rejected.
				for (int index = 0; index < count; index++) { uint id = Big(reader), value = Big(reader); if (id == 262150) { if (offset != -1) throw new InvalidDataException("تعريف XEX مكرر."); offset = value; } }
				// The offset must lie past the entry table and leave at least 24 bytes after it.
				if (offset < 24 + count * 8 || offset > stream.Length - 24) throw new InvalidDataException("هوية القرص مفقودة.");
				stream.Position = offset + 12;
				if (Big(reader).ToString("X8", System.Globalization.CultureInfo.InvariantCulture) != title) throw new IOException("هذا القرص ليس إصدار اللعبة المدعوم.");
				stream.Position = offset + 18;
				// The two bytes at offset 18 and 19 must equal disc and total exactly.
				if (reader.ReadByte() != disc || reader.ReadByte() != total) throw new IOException("ترتيب الأقراص لا يطابق Disc1 وDisc2 وDisc3.");
			}
		}
		/// <summary>
		/// Reads four bytes with the most significant byte first; a short read throws
		/// EndOfStreamException.
		/// </summary>
		static uint Big(BinaryReader reader) { byte[] b = reader.ReadBytes(4); if (b.Length != 4) throw new EndOfStreamException(); return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3]; }
	}
}
