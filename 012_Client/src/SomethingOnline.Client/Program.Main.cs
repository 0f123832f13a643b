namespace So.Client;

public static partial class Program
{
    public static int Main(string[] args)
    {
        Console.WriteLine("Something Online: the client's start is not joined yet.");
        return 0;
    }
}
