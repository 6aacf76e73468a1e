namespace Utilities
{
    /// <summary>
    /// A SingletonBase subclass that implements this is initialized once, when its instance is made.
    /// </summary>
    public interface IInitializable
    {
        void Initialize();
    }
}
