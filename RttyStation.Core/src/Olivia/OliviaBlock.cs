namespace RttyStation.Core.Olivia;

/// <summary>One decoded Olivia block: its characters and the mean match (0–1) of its codewords.</summary>
public sealed record OliviaBlock(string Text, double Quality);
