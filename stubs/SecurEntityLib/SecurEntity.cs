// Stand-in for the entity library that BaseData derives from, which cannot be had here.
// It holds only the members that the project's files use.
namespace SecurEntityLib
{
    /// <summary>
    /// Base of the secured entities: each names the property that holds its primary key.
    /// </summary>
    public abstract class SecurEntity
    {
        public abstract string GetPrimaryKeyPropertyName();
    }

    /// <summary>
    /// The type of ScaleCommDataContext.ContextHelper; nothing reads it.
    /// </summary>
    public class DbContextHelper
    {
    }
}
