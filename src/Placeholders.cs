// Temporary: members delivered by open issues; each throws until its issue lands.
using DiskClaimerExplorer;

namespace DiskClaimerExplorer
{
}
