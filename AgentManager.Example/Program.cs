/*
 * Control runs straight down Main. The log handler is registered before any service call, so
 * messages from listing and updating reach the console. One AgentRegisterService then serves every
 * step, and each copy is updated, in index order, with the guid read from its own registration and
 * with the root's version.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Services;

namespace AgentManager.Example
{
    /// <summary>
    /// Example of AgentManager.BLL: lists the copies of a root installation with their service and
    /// registration state, and updates every copy from the root. What the library reports is
    /// printed through a handler on the EventAggregator.
    /// </summary>
    internal static class Program
    {
        private static async Task<int> Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: AgentManager.Example.exe <root_installation_folder>");
                return 1;
            }

            EventAggregator.GetInstance().RegisterHandler<AddLogMessage>(m => Console.WriteLine($"    [{m.Type}] {m.Message}"));
            var agentRegisterService = new AgentRegisterService();
            // Trailing separators are trimmed first, so "agents/" and "agents" give the same full
            // path.
            string rootFolder = Path.GetFullPath(args[0].TrimEnd('/', '\\'));

            var agents = agentRegisterService.RefreshListAgents(rootFolder);
            // Single throws unless exactly one listed agent is the root, so a folder with no root
            // installation, or with two, stops here.
            var root = agents.Single(a => a.IsRoot);
            foreach (var agent in agents.OrderBy(a => a.Index))
            {
                Console.WriteLine($"{agent.Header}: version {agent.Version}, {(agent.IsRoot ? "root" : "copy")}, index {agent.Index}");
                string tooltip = await agentRegisterService.GetTooltipForSingleAgent(agent.PathInstallation);
                Console.WriteLine($"  service: {tooltip.Replace("\n", " / ")}");
                // Only the node guid and the display text are kept; this guid is the one passed to
                // UpdateAgent below.
                agentRegisterService.GetInfoRegistration(agent.PathInstallation, out string nodeGuid, out _, out _, out _, out _, out string infoRegistration);
                Console.WriteLine($"  registration: {infoRegistration.Replace("\r\n", " / ")}");

                if (!agent.IsRoot)
                {
                    Console.WriteLine($"  update from {root.Header} {root.Version}:");
                    await agentRegisterService.UpdateAgent(root.PathInstallation, agent.PathInstallation, nodeGuid, root.Version);
                }
            }
            return 0;
        }
    }
}
