// Stand-in for the Android device (filled in by the start issue).
internal static class Program
{
    private static void Main(string[] args)
    {
    }
}
