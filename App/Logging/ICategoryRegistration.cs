namespace App.Logging;

/// <summary>
/// Maps a type's loggers to a category name; a caller registers these in the container.
/// </summary>
public interface ICategoryRegistration
{
    Type CategoryType { get; }
    string CategoryName { get; }
}
