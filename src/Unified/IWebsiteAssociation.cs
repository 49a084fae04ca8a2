/*
 * Declares reading an association value and registering a binary against an expected one.
 */
namespace SolteBex.Unified {
	public interface IWebsiteAssociation {
		string Read();
		void Register(string expected, string binary);
	}
}
