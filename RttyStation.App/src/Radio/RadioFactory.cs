using RttyStation.Core.Config;

namespace RttyStation.App.Radio;

/// <summary>Creates the radio driver that the configured rig type names.</summary>
public static class RadioFactory
{
    /// <summary>What a driver of that rig type can do before anything has been read from it.</summary>
    public static RadioCapabilities KnownCapabilities(string rigType) => rigType switch
    {
        RigTypes.IcomCiv => RadioCapabilities.Frequency | RadioCapabilities.DualVfo | RadioCapabilities.Split
            | RadioCapabilities.Mode | RadioCapabilities.DataMode | RadioCapabilities.CatPtt
            | RadioCapabilities.SMeter | RadioCapabilities.PowerMeter | RadioCapabilities.RfPower
            | RadioCapabilities.Filters | RadioCapabilities.Tuner | RadioCapabilities.NoiseBlanker
            | RadioCapabilities.NoiseReduction | RadioCapabilities.CwKeyer | RadioCapabilities.CwPitch,
        RigTypes.Hamlib or RigTypes.HamlibNet => HamlibRadio.Assumed,
        _ => RadioCapabilities.None,
    };

    /// <summary>NoRadio, IcomCivRadio or HamlibRadio (local or network) by the config's rig type.</summary>
    public static IRadio Create(AppConfig config, SharedSerialPorts ports, Func<bool> isTransmitting, Func<bool> isCwActive)
        => config.EffectiveRigType switch
        {
            RigTypes.IcomCiv => new IcomCivRadio(ports, isTransmitting, isCwActive),
            RigTypes.Hamlib => new HamlibRadio(false, isTransmitting, isCwActive),
            RigTypes.HamlibNet => new HamlibRadio(true, isTransmitting, isCwActive),
            _ => new NoRadio(),
        };
}
