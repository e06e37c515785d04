/*
 * Picks the loading text shown while a stream opens. A real buffer percentage takes priority over
 * everything else. Otherwise, a canned message is chosen that advances with the elapsed time.
 */
namespace BrineNor.Windows.Services;

public static class PlaybackLoadingGuidance
{
    // VOD is sometimes produced or transcoded on demand. A long wait must not look like
    // an app failure.
    static readonly string[] VodWaiting =
    [
        "Conectando ao servidor do conteúdo…",
        "Aguardando os primeiros dados do filme ou episódio…",
        "O tempo de abertura depende da resposta do provedor…",
        "Alguns títulos maiores levam mais tempo para iniciar…",
        "A fonte está demorando mais que o normal; continuamos acompanhando…"
    ];

    static readonly string[] LiveWaiting =
    [
        "Conectando ao sinal do canal…",
        "Aguardando os primeiros dados da transmissão…",
        "A velocidade de abertura depende do sinal do provedor…"
    ];

    public static string Message(ContentKind kind, TimeSpan elapsed, float? bufferPercent, string stage)
    {
        // Only values strictly between 0 and 100 count, so 0 and 100 fall through to the timed
        // messages.
        if (bufferPercent is > 0 and < 100) return $"{stage}\nPreenchendo o buffer medido pelo player · {bufferPercent:0}%";
        string[] candidates = kind == ContentKind.Live ? LiveWaiting : VodWaiting;
        // Moves to the next message every 7 s and holds on the last one. At 20 s, 20/7 = 2 picks
        // the third entry. For live content at 30 s, the index 4 clamps to 2.
        var index = Math.Min(candidates.Length - 1, Math.Max(0, (int)elapsed.TotalSeconds / 7));
        var message = candidates[index];
        // Stage text containing "tentativa" or "reconect" stays above the message. Any other stage
        // text is replaced by the message.
        return stage.Contains("tentativa", StringComparison.OrdinalIgnoreCase) ||
               stage.Contains("reconect", StringComparison.OrdinalIgnoreCase)
            ? $"{stage}\n{message}" : message;
    }
}
