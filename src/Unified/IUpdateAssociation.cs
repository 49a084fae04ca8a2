/*
 * Declares reading an association value and replacing it against an expected value.
 */
namespace SolteBex.Unified {
	public interface IUpdateAssociation {
		string Read();
		bool Replace(string expected, string replacement);
	}
}
