/*
 * Plays short UI sounds from WAV files in Assets/Sounds under the application folder. Initialize
 * loads the three players once under a lock, and Play loads them on first use if Initialize was
 * never called. A missing or unreadable file leaves its player null, and a null player plays
 * nothing.
 */
namespace QuaneZa.Services;

public static class SoundService
{
    public static bool Enabled { get; set; } = true;

    private static System.Media.SoundPlayer? _clickPlayer;
    private static System.Media.SoundPlayer? _successPlayer;
    private static System.Media.SoundPlayer? _errorPlayer;
    private static readonly object Gate = new();
    private static bool _initialized;

    /// <summary>Səs fayllarını bir dəfə yaddaşa yükləyir. İlk səs gecikməsin deyə
    /// proqramın başlanğıcında çağırmaq olar (çağırılmayıbsa ilk səsdə yüklənir).</summary>
    public static void Initialize()
    {
        // Checked once outside the lock as a quick path, and again inside it so that concurrent
        // callers load the files only once.
        if (_initialized) return;
        lock (Gate)
        {
            if (_initialized) return;
            _clickPlayer = LoadPlayer("ui-click.wav");
            _successPlayer = LoadPlayer("ui-success.wav");
            _errorPlayer = LoadPlayer("ui-error.wav");
            _initialized = true;
        }
    }

    private static System.Media.SoundPlayer? LoadPlayer(string fileName)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", fileName);
            // A missing file gives null instead of an exception.
            if (!File.Exists(path)) return null;
            var p = new System.Media.SoundPlayer(path);
            p.Load();
            return p;
        }
        catch { return null; }
    }

    /// <summary>
    /// Takes a getter rather than a player, so the field is read after Initialize has filled it;
    /// reading the field first would give null on the first sound. When sound is disabled, Play
    /// returns before anything is loaded.
    /// </summary>
    private static void Play(Func<System.Media.SoundPlayer?> player)
    {
        if (!Enabled) return;
        try
        {
            if (!_initialized) Initialize();
            player()?.Play();
        }
        catch
        {
            // səs oxunmasa proqram davam edir
        }
    }

    public static void PlayClick() => Play(() => _clickPlayer);
    public static void PlaySuccess() => Play(() => _successPlayer);
    public static void PlayError() => Play(() => _errorPlayer);
}
