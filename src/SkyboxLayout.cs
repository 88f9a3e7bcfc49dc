/// <summary>
/// Values of the Panoramic skybox's _Layout property.
/// </summary>
public enum SkyboxLayout
{
    None = 0,
    SideBySide = 1,
    OverUnder = 2
}
