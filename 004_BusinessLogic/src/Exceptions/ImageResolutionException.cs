namespace BusinessLogic.Exceptions;

/// <summary>
/// An image could not be read: docker failed to save it or its archive holds no manifest.
/// </summary>
public class ImageResolutionException : Exception
{
    public ImageResolutionException(string message)
        : base(message)
    {
    }
}
