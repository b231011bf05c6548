using Lorledor.UI;

namespace Lorledor.Work;

/// <summary>
/// App shell: ribbon, session tree, and sessions shown as dockable tabs.
/// </summary>
public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
}
