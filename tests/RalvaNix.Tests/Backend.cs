using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using PhoneHost;

namespace RalvaNix.Tests;

/// <summary>The backend stand-in, started once for the run on a free loopback port, with the app pointed at it.</summary>
static class Backend
{
    static readonly List<string> s_output = new();
    static readonly Lazy<string> s_url = new(() => Start(out _));

    public static string Url => s_url.Value;

    /// <summary>A phone running the app against the backend, with the given user stored as logged in.</summary>
    public static Phone Phone(out string screen, string? name = null, string mobile = "", int userId = 0)
    {
        Environment.SetEnvironmentVariable("RALVANIX_API_URL", Url);
        var phone = new Phone();
        if (name != null)
        {
            Preferences.Set("LoggedIn", true);
            Preferences.Set("UserName", name);
            Preferences.Set("Phone", mobile);
            Preferences.Set("UserId", userId);
        }
        screen = phone.Start(MauiProgram.CreateMauiApp);
        return phone;
    }

    /// <summary>Logs in through the open login popup with the OTP the backend sent.</summary>
    public static string LogIn(Phone phone, string mobile)
    {
        phone.Do("type PhoneEntry " + mobile);
        phone.Do("tap Send OTP");
        phone.Do("type OtpEntry " + Otp(mobile));
        return phone.Do("tap Verify OTP");
    }

    /// <summary>What the backend printed; the OTP it stands in for an SMS with is among it.</summary>
    public static string Output()
    {
        lock (s_output) return string.Join("\n", s_output);
    }

    public static string Otp(string mobile) =>
        Regex.Matches(Output(), $@"OTP for \+91 {mobile}: (\d{{6}})").Last().Groups[1].Value;

    /// <summary>Starts another backend stand-in, which a test may stop to take the app offline.</summary>
    public static string Start(out Process backend)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Backend.dll"), "--urls", url])
        {
            RedirectStandardOutput = true,
            WorkingDirectory = AppContext.BaseDirectory
        })!;
        var listening = new TaskCompletionSource();
        process.OutputDataReceived += (_, e) =>
        {
            lock (s_output) s_output.Add(e.Data ?? "");
            if (e.Data?.Contains("Now listening on") == true) listening.TrySetResult();
        };
        process.BeginOutputReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => process.Kill();
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60)))
            throw new InvalidOperationException("The backend stand-in did not start:\n" + Output());
        backend = process;
        return url;
    }
}
