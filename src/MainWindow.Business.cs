using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace alvatix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Buluttan gelen iş isteği (evrakTipi + action + payload). Servislere yönlendirme henüz
        /// bağlı değil: her istek, kimliğine bir hata sonucuyla yanıtlanır.
        /// </summary>
        private async Task HandleBusinessRequestAsync(string? reqId, string evrakTipi, string action,
            JsonElement payload, CancellationToken token)
        {
            AddLog($"[WS !!] İş isteği karşılanamadı: {evrakTipi}/{action} (yönlendirme yok).");
            await SendJsonAsync(new
            {
                id = reqId,
                type = "response",
                status = 501,
                result = new { status = "error", message = $"Bu istek bu sürümde işlenmiyor: {evrakTipi}/{action}" }
            }, token).ConfigureAwait(false);
        }
    }
}
