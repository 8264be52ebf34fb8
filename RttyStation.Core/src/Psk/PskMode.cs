/*
 * The four PSK submodes, from 31 up to 250.
 */
namespace RttyStation.Core.Psk;

/// <summary>Sottomodi PSK.</summary>
public enum PskMode
{
    Psk31,
    Psk63,
    Psk125,
    Psk250,
}
