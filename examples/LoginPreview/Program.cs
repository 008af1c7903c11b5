using JalteTec.RustPlus.Login;

// Рисует окно входа Steam в PNG (без входа): LoginPreview.exe [login.png] [папка шрифтов]
internal static class Program
{
    private static void Main(string[] args)
    {
        SteamLogin.Preview(args.Length > 0 ? args[0] : "login.png", args.Length > 1 ? args[1] : string.Empty);
    }
}
