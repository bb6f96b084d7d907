using Selravo.Core.Configuration;

namespace Selravo.Core.Host;

/// <summary>
/// A value built from this host's Pulse connection (address and client credentials), built again
/// whenever those settings change in configuration, so changed credentials take effect without a
/// restart.
/// </summary>
internal sealed class PulseClientBound<T>(IConfiguration configuration, string product, Func<PulseConnection, T> create)
{
    private readonly Lock _gate = new();
    private PulseConnection? _pulse;
    private T? _value;

    /// <summary>The value for the Pulse settings configuration holds now.</summary>
    public T Current
    {
        get
        {
            var pulse = PulseConnection.FromConfiguration(configuration, product);
            using (_gate.EnterScope())
            {
                if (_pulse is null || _pulse != pulse)
                {
                    _value = create(pulse);
                    _pulse = pulse;
                }

                return _value!;
            }
        }
    }
}
