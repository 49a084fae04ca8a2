using System;
namespace SolteBex {
// pending issue 5
public sealed class InstallerForm:BrandForm {public InstallerForm(Package package,string root,int discoveryMilliseconds,Action<string,bool> preflight,string notices){}}
}
