namespace Selravo.Agent.Tests;

[Collection(AgentCollection.Name)]
public sealed class GateExplore(AgentHost host)
{
    [Fact]
    public async Task ExploreGate()
    {
        var secret = (await host.Pulse.Clients.GetAsync("Historian"))!.ClientSecret;
        await using var historian = new HistorianGageHost(host, secret);
        var client = historian.CreateClient();
        Console.WriteLine("HSTATUS " + await client.GetStringAsync("/app/v1/agent/status"));
        Console.WriteLine("HMODELS " + await (await client.GetAsync("/app/v1/agent/models")).Content.ReadAsStringAsync());
    }
}
