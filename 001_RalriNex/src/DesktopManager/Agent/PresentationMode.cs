/*
 * Lists the four display presentation modes the agent can switch between.
 */
namespace DesktopManager.Agent
{
    enum PresentationMode
    {
        EpadOnly,
        Duplicate,
        ProjectOnly,
        Extend
    }
}
