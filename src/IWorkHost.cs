using System.Text.Json;
using Lorledor.UI;

namespace Lorledor.Work;
