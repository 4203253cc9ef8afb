using System.Reflection;
using System.Runtime.CompilerServices;

// GlobalData.currentDBVersion is this version: Controller.GetCCServerInfo accepts a database whose
// ccrsdb_ver row lies between GlobalData.minDBVersion and it.
[assembly: AssemblyVersion("2761.16573.0.0")]
[assembly: InternalsVisibleTo("CCRSAppSvr.Tests")]
[assembly: InternalsVisibleTo("CCRSAppServer")]
