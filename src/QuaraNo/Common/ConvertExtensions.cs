namespace QuaraNo.Common;

public static class ConvertExtensions
{
    /// <summary>
    /// Converts the text to T; null, or text that T can't take, gives default (null for a nullable)
    /// </summary>
    public static T? To<T>(this string? value)
    {
        var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (value == null)
            return default;
        if (type.IsEnum)
            return Enum.TryParse(type, value, out var result) ? (T)result! : default;
        try
        {
            return (T)Convert.ChangeType(value, type);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            return default;
        }
    }
}
