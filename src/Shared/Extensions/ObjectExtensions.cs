namespace Shared.Extensions;

public static class ObjectExtensions
{
    /// <summary>
    /// The run-time type's name, whatever ToString says.
    /// </summary>
    public static string PrintClassName(this object obj) => obj.GetType().Name;
}
