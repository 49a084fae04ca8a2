/*
 * Lists the ordered install and restore stages and the fixed Arabic interface texts and links the
 * installer shows.
 */
using System.Security.Cryptography;

namespace SolteBex {
	/// <summary>
	/// Values follow declaration order from zero, so inserting or reordering members changes their
	/// numbers.
	/// </summary>
	public enum InstallStage {
		CheckingGame, CheckingPrevious, CheckingPackage, BackingUp, PreparingFiles, RecheckingGame, Installing, Verifying, Finalizing,
		CheckingBackup, CheckingRestore, Restoring, VerifyingRestore
	}

	public static class InstallerCopy {
		public const string Install = "ثبّت التعريب";
		public const string Finish = "استمتع بالرحلة 👀...";
		public const string AlreadyTitle = "التعريب موجود وجاهز";
		public const string InstalledTitle = "تم تثبيت التعريب";
		public const string XProfile = "https://x.com/example";
		public const string Reminder = "لا تشغلكم الألعاب ولا غيرها عن الصلاة وذكر الله.";
		public const string Requests = "https://requests.example/";
		public const string FreeForever = "تعريبات فريق نور مجانية دائمًا.";
	}
}
