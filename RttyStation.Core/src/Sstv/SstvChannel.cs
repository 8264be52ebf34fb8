/*
 * Colour and luminance components an SSTV line can carry.
 */
namespace RttyStation.Core.Sstv;

public enum SstvChannel { Red, Green, Blue, Y0, Y1, RedDiff, BlueDiff }
