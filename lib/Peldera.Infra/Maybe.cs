namespace Peldera.Infra;

/// <summary>
/// A value that may be absent: Maybe&lt;T&gt;.Set(value) or Maybe&lt;T&gt;.None.
/// </summary>
public readonly struct Maybe<T>
{
    private readonly T _value;

    private Maybe(T value)
    {
        _value = value;
        HasValue = true;
    }

    public static Maybe<T> None => default;

    public static Maybe<T> Set(T value) => new(value);

    public bool HasValue { get; }

    public T Value => HasValue ? _value : throw new InvalidOperationException($"Maybe<{typeof(T).Name}> has no value");
}
