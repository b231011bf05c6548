using System.Windows.Forms;
using Lorledor.UI;

namespace Lorledor.Work;

public sealed partial class WorkForm : StratumRibbonForm, IWorkHost
{
}
