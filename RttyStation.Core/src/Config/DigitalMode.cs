/*
 * Names the digital modes the program can select.
 */
namespace RttyStation.Core.Config;

public enum DigitalMode
{
    Rtty,
    Ft8,
    Ft4,
    Cw,
    Psk,
    Sstv,
    Fax,
    Hell,
    Olivia,
    Mfsk,
    Dominoex,
    Thor,
    Wspr,
    Q65,
    Jt65,
    Msk144,
}
