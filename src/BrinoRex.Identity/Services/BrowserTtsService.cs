/*
 * Speaks text through a JavaScript module imported on first use over JS interop and kept for every
 * later call, and lists the voices that module reports. Voices are fetched once by GetVoicesAsync
 * and cached; FindBestVoice, GetTtsVoices and the language-based SpeakAsync read only that cache,
 * so they see no voices until GetVoicesAsync has run. The language-based overloads turn
 * per-language options and a speed code into a voice, rate and pitch, then pass them to the
 * options-based SpeakAsync, which makes the interop call.
 */
using Microsoft.JSInterop;
using BrinoRex.Core.Services;

namespace BrinoRex.Identity.Services;

/// <summary>
/// TTS service using the browser's SpeechSynthesis API.
/// </summary>
public class BrowserTtsService : ITtsService, IAsyncDisposable
{
    private readonly TtsOptionMap _ttsOptionsMap = new();
    private readonly IJSRuntime _js;
    private IJSObjectReference? _module;
    private bool _isSpeaking;
    /// <summary>
    /// Filled once by GetVoicesAsync and never refreshed; null means voices were never fetched.
    /// </summary>
    private List<TtsVoice>? _cachedVoices;

    public BrowserTtsService(IJSRuntime js)
    {
        _js = js;
    }

    private async Task<IJSObjectReference> GetModuleAsync()
    {
        return _module ??= await _js.InvokeAsync<IJSObjectReference>(
            "import", "./_content/BrinoRex.Blazor/js/sx-tts.js");
    }

    public bool IsSpeaking => _isSpeaking;

    public TtsVoiceGender PreferredGender { get; set; } = TtsVoiceGender.Any;


    public async Task<IReadOnlyList<TtsVoice>> GetVoicesAsync(string? language = null)
    {
        if (_cachedVoices == null)
        {
            var module = await GetModuleAsync();
            await module.InvokeAsync<bool>("waitForVoices", 3000);
            var voices = await module.InvokeAsync<BrowserVoice[]>("getVoices");
            _cachedVoices = voices.Select(v => new TtsVoice(
                v.Id, v.Name, v.Language, (TtsVoiceGender)v.Gender)).ToList();
        }

        if (language == null)
            return _cachedVoices;

        // Only the first element returned by ParseLangCode is compared, so the second part of both
        // codes plays no role in the match.
        var (qLang, _) = TtsVoiceUtil.ParseLangCode(language);
        return _cachedVoices
            .Where(v =>
            {
                var (vLang, _) = TtsVoiceUtil.ParseLangCode(v.Language);
                return string.Equals(vLang, qLang, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();
    }

    public async Task SpeakAsync(string text, TtsOptions? options = null)
    {
        // A new utterance cuts off the current one rather than queueing behind it.
        if (_isSpeaking)
            await StopAsync();
        options ??= new TtsOptions();

        _isSpeaking = true;

        try
        {
            var module = await GetModuleAsync();
            await module.InvokeAsync<bool>("speak", text, options.VoiceId, options.Rate, options.Pitch);
        }
        catch
        {
            // TTS is best-effort
        }
        finally
        {
            // The flag clears whether the call finished or threw, so IsSpeaking is true only while
            // the interop call is awaited.
            _isSpeaking = false;
        }
    }

    public async Task StopAsync()
    {
        _isSpeaking = false;

        try
        {
            var module = await GetModuleAsync();
            await module.InvokeVoidAsync("stop");
        }
        catch
        {
            // Ignore errors further down the line
        }
    }

    public void Speak(string text, string language = "en-US", int speed = 0)
    {
        SpeakAsync(text, language, speed);
    }

    public async Task SpeakAsync(string text, string language = "en-US", int speed = 0)
    {
        if (string.IsNullOrEmpty(text))
            return;

        var ttsOptions = _ttsOptionsMap.GetTtsOptions(language ?? "en-US");
        var voiceId = ttsOptions.VoiceId;
        if (string.IsNullOrEmpty(voiceId))
        {
            // A gender set for the language wins over PreferredGender; with an empty voice cache
            // nothing is found and voiceId stays null.
            var preferredVoice = FindBestVoice(language, ttsOptions.Gender ?? PreferredGender);
            voiceId = preferredVoice?.Id;
        }

        // Speed 1 halves and 2 doubles the rate; any other value keeps it. Example: RateFactor 0.2
        // with speed 2 gives 1.2 × 2 = 2.4; RateFactor -1 with speed 0 gives 0, clamped up to 0.1.
        var rate = 1.0 + ttsOptions.RateFactor;
        rate *= speed switch
        {
            1 => 0.5,
            2 => 2.0,
            _ => 1.0
        };
        rate = Math.Clamp(rate, 0.1, 10);

        var pitch = 1.0 + ttsOptions.PitchFactor;
        // Example: PitchFactor 0.5 gives 1.5; PitchFactor 1.5 gives 2.5, clamped down to 2.
        pitch = Math.Clamp(pitch, 0, 2);

        var options = new TtsOptions(voiceId, rate, pitch);
        await SpeakAsync(text, options);
    }

    public void StopSpeak()
    {
        _ = StopAsync();
    }

    public IEnumerable<TtsVoice> GetTtsVoices()
    {
        return _cachedVoices ?? Enumerable.Empty<TtsVoice>();
    }

    public TtsVoice? FindBestVoice(string? langCodeOrLocale, TtsVoiceGender preferredGender = TtsVoiceGender.Any, bool strictRegion = false)
    {
        if (_cachedVoices == null || _cachedVoices.Count == 0)
            return null;
        var bestVoices = TtsVoiceUtil.FindBestVoices(
            _cachedVoices,
            langCodeOrLocale ?? "en-US",
            preferredGender,
            strictRegion);
        return bestVoices.Count > 0 ? bestVoices[0] : null;
    }

    public void SetOptions(IDictionary<string, TtsLangOptions> ttsOptionsMap)
    {
        _ttsOptionsMap.SetTtsOptionsMap(ttsOptionsMap);
    }

    public async ValueTask DisposeAsync()
    {
        // Stops any speech and releases the module; failures are swallowed so disposal never
        // throws.
        if (_module != null)
        {
            try
            {
                await _module.InvokeVoidAsync("stop");
                await _module.DisposeAsync();
            }
            catch
            {
                // Best-effort cleanup
            }
        }
    }

    private record BrowserVoice
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string Language { get; init; } = "";
        public int Gender { get; init; }
    }
}
