namespace Evolution.Shared.Skins;

/// <summary>
/// A submitted skin design; owned skins and listings refer to it by Id.
/// </summary>
public sealed class SkinDesign
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public SkinAppearance Appearance { get; set; } = new();
}
