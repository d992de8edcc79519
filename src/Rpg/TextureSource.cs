namespace PELRILOR.Rpg
{
    /// <summary>
    /// The picture a platform save selection shows for a save (PlatformServiceProvider_Base.ShowSave);
    /// no platform here implements that selection.
    /// </summary>
    public abstract class TextureSource
    {
    }
}
