/*
 * Entry point that picks a mode from the command line: --server hands the remaining arguments to
 * the built-in server, --selftest-gm runs the GM web checks, --help prints usage, any other
 * arguments are refused, and no arguments opens the launcher window. Exit codes are 0 on success,
 * 1 on an exception and 2 for refused arguments.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ServerLauncher;

internal static class Program
{
    public static bool BundledServer => true;

    [STAThread]
    private static int Main(string[] args)
    {
        if (args is ["--server", .. var serverArgs])
            try
            {
                // Console text is written as UTF-8 without a byte order mark.
                Console.OutputEncoding = new System.Text.UTF8Encoding(false);
                return DfoServer.Application.ServerApplication.RunAsync(serverArgs).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }

        if (args is ["--selftest-gm"])
        {
            try
            {
                GmWebTests.RunAsync().GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        if (args is ["--help"])
        {
            var help = BundledServer
                ? "S5A9Server：单 EXE 游戏服务。双击打开启动界面；--server [运行参数] [命令] 使用内置服务端；--selftest-gm 检查内置GM网页。"
                : "DfoLauncher：Windows 游戏服务启动器，管理同目录的 DfoServer.exe；--selftest-gm 检查内置GM网页。";
            Console.WriteLine(help);
            return 0;
        }

        if (args.Length > 0)
        {
            var error = BundledServer
                ? "请通过 --server 将运行参数或命令交给内置服务端。"
                : "启动器不接受运行参数；命令行参数请交给 DfoServer.exe。";
            Console.Error.WriteLine(error);
            return 2;
        }

        ApplicationConfiguration.Initialize();
        try
        {
            var baseDirectory = AppContext.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(baseDirectory, "Data"));
            // The exclusive share mode plus the one-byte lock make a second launcher in the same
            // directory fail with IOException; using var holds both until the window closes.
            using var singleInstance = new FileStream(
                Path.Combine(baseDirectory, "Data", "launcher.lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            singleInstance.Lock(0, 1);
            Application.Run(new LauncherForm(baseDirectory));
            return 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(
                "无法打开启动器。请确认目录可写，并关闭该目录已有的启动器。\n\n" + ex.Message,
                "S5A9 服务启动器",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return 1;
        }
    }
}
