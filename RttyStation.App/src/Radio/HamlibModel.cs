namespace RttyStation.App.Radio;

/// <summary>Một dòng của danh mục rig hamlib.</summary>
public sealed record HamlibModel(int Number, string Manufacturer, string Model, string Status)
{
    /// <summary>
    /// Manufacturer and Model joined with one space; Number and Status are left out.
    /// </summary>
    public string DisplayName => Manufacturer + " " + Model;
}
