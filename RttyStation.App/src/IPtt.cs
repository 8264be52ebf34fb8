namespace RttyStation.App;

/// <summary>Anything that can key the transmitter.</summary>
public interface IPtt
{
    /// <summary>Keys (true) or releases (false) the transmitter.</summary>
    void Set(bool transmit);
}
