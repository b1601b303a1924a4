// Stand-in for the module that decodes the library's hidden strings. It decodes nothing: each
// call returns the key's number as text, so distinct keys give distinct values.
internal static class Module
{
    internal static T p<T>(uint key)
    {
        return (T)(object)key.ToString();
    }
    internal static T r<T>(uint key)
    {
        return (T)(object)key.ToString();
    }
    internal static T s<T>(uint key)
    {
        return (T)(object)key.ToString();
    }
    internal static T t<T>(uint key)
    {
        return (T)(object)key.ToString();
    }
}
