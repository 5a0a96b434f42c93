// Temporary: members delivered by open issues; each throws until its issue lands.
using DiskClaimerExplorer;

namespace DiskClaimerExplorer
{
    internal sealed class ServiceSettingsForm : Form
    {
        public ServiceSettingsForm() => throw new NotImplementedException("issue 6: the Service Settings dialog");
    }
}
