// Stand-in for the product's hidden-string and hidden-constant tables, which are not part of this
// source. They are not decoded here: every call throws, naming what it hides.

internal static class StringResolver
{
    public static string Resolve(int id) => throw new NotSupportedException($"Hidden string {id} is not available.");

    public static string vuj(int id) => throw new NotSupportedException($"Hidden string {id} is not available.");
}

internal static class ConstantResolver
{
    public static int vup(int id) => throw new NotSupportedException($"Hidden constant {id} is not available.");
}
