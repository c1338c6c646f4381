using System.Text;

namespace Ralvovia.Launcher;

/// <summary>События для сервера статистики хаба.</summary>
public static class Telemetry
{
    /// <summary>Адрес сервера; переменная окружения RALVOVIA_TELEMETRY его заменяет.</summary>
    private const string Address = "https://telemetry.ralvovia.example/hub/events";

    /// <summary>
    /// Одно событие удаления. Waits a few seconds at most and never throws: a failure goes to
    /// the log, and the uninstall goes on.
    /// </summary>
    public static void Uninstall()
    {
        try
        {
            var address = Environment.GetEnvironmentVariable("RALVOVIA_TELEMETRY") is { Length: > 0 } set ? set : Address;
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var request = new HttpRequestMessage(HttpMethod.Post, address)
            {
                Content = new StringContent("{\"event\":\"uninstall\"}", Encoding.UTF8, "application/json"),
            };
            using var response = client.Send(request);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex) { Log.Error("статистика: событие удаления", ex); }
    }
}
