/*
 * Records input already sent through InputHandler as timed steps and plays them back with the same
 * spacing. The constructor subscribes to InputHandler's events once, and Add keeps a step only
 * while a recording is active, stamping it with the recording clock. StopRecording saves the
 * script as indented JSON, LoadScript reads it back, and RunScriptAsync replays the steps in list
 * order. Only one playback runs at a time, because a new run cancels the previous one through
 * _runCts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelriVan.Services;

/// <summary>脚本的一步：相对录制开始的毫秒时刻 + 输入动作</summary>
public sealed class ScriptStep
{
    public const string Pointer = "pointer", Key = "key", Text = "text", Clear = "clear";

    /// <summary>
    /// Milliseconds since StartRecording; playback waits until its own clock reaches this value.
    /// </summary>
    public long T { get; set; }
    public string Kind { get; set; } = "";
    /// <summary>pointer：1 按下 / 2 移动 / 3 抬起；key：系统键码</summary>
    public int Code { get; set; }
    /// <summary>
    /// X and Y are the normalized coordinates passed on to SendPointerNormalized.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>
    /// Holds the text for text steps and stays null for the other kinds.
    /// </summary>
    public string? Value { get; set; }
}

/// <summary>录制好的输入脚本（JSON 文件）</summary>
public sealed class InputScript
{
    public string Name { get; set; } = "";
    public List<ScriptStep> Steps { get; set; } = new();
}

/// <summary>
/// 脚本录制与回放：录制 InputHandler 已下发的指针、系统键、文本、清空事件及其时刻，
/// 回放时按原时刻经 InputHandler 发给当前设备。
/// </summary>
public sealed class ScriptEngine
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly InputHandler _input;
    private readonly object _lock = new();
    private readonly Stopwatch _clock = new();
    private InputScript? _recording;
    private CancellationTokenSource? _runCts;

    /// <summary>脚本保存目录（%AppData%\MelriVan\scripts，可被测试改写）</summary>
    public static string Dir { get; set; } = Path.Combine(App.DataDir, "scripts");

    public event Action<string>? Log;

    public ScriptEngine(InputHandler input)
    {
        _input = input;
        // These handlers stay attached for the engine's lifetime; outside a recording, Add drops
        // the events.
        input.OnPointerEvent += (action, nx, ny) => Add(new ScriptStep { Kind = ScriptStep.Pointer, Code = action, X = nx, Y = ny });
        input.OnSysKeyEvent += code => Add(new ScriptStep { Kind = ScriptStep.Key, Code = code });
        input.OnImeEvent += text => Add(new ScriptStep { Kind = ScriptStep.Text, Value = text });
        input.OnImeClearEvent += () => Add(new ScriptStep { Kind = ScriptStep.Clear });
    }

    private void Add(ScriptStep step)
    {
        lock (_lock)
        {
            if (_recording == null) return;
            // Steps are stamped in the order they arrive, so T never decreases within one
            // recording.
            step.T = _clock.ElapsedMilliseconds;
            _recording.Steps.Add(step);
        }
    }

    public void StartRecording(string name)
    {
        lock (_lock)
        {
            // Starting again discards any unsaved recording in progress.
            _recording = new InputScript { Name = name };
            _clock.Restart();
        }
        Log?.Invoke($"[脚本] 开始录制：{name}");
    }

    /// <summary>停止录制并保存为 Dir\name.json。</summary>
    public void StopRecording(string name)
    {
        InputScript? script;
        lock (_lock)
        {
            script = _recording;
            _recording = null;
        }
        if (script == null) return;
        script.Name = name;
        try
        {
            Directory.CreateDirectory(Dir);
            // Invalid file-name characters are replaced by "_", so "a/b" becomes "a_b"; an
            // existing file with the same name is overwritten.
            var file = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
            var path = Path.Combine(Dir, file + ".json");
            File.WriteAllText(path, JsonSerializer.Serialize(script, Json));
            Log?.Invoke($"[脚本] 已保存 {script.Steps.Count} 步：{path}");
        }
        catch (Exception ex)
        {
            Log?.Invoke("[脚本] 保存失败：" + ex.Message);
        }
    }

    public InputScript? LoadScript(string path)
    {
        try
        {
            // Returns null on read or parse errors, and also when the file contains JSON null.
            return JsonSerializer.Deserialize<InputScript>(File.ReadAllText(path), Json);
        }
        catch (Exception ex)
        {
            Log?.Invoke("[脚本] 读取失败：" + ex.Message);
            return null;
        }
    }

    /// <summary>按录制时刻回放；StopRun 或再次回放时中止，中止时抬起未抬起的指针。</summary>
    public async Task RunScriptAsync(InputScript script)
    {
        StopRun();
        var cts = new CancellationTokenSource();
        _runCts = cts;
        Log?.Invoke($"[脚本] 开始回放：{script.Name}（{script.Steps.Count} 步）");
        var clock = Stopwatch.StartNew();
        ScriptStep? down = null;
        try
        {
            foreach (var step in script.Steps)
            {
                // Example: a step with T = 1500 and 1200 ms elapsed waits 300 ms; steps that are
                // already late run at once.
                long wait = step.T - clock.ElapsedMilliseconds;
                if (wait > 0) await Task.Delay((int)wait, cts.Token);
                cts.Token.ThrowIfCancellationRequested();
                switch (step.Kind)
                {
                    case ScriptStep.Pointer:
                        _input.SendPointerNormalized(step.Code, step.X, step.Y);
                        // Remembers the last pointer step that was not an up (3), so cancellation
                        // can release it.
                        down = step.Code == 3 ? null : step;
                        break;
                    case ScriptStep.Key:
                        await _input.SendSysKeyAsync(step.Code);
                        break;
                    case ScriptStep.Text:
                        _input.SendText(step.Value ?? "");
                        break;
                    case ScriptStep.Clear:
                        _input.ClearText();
                        break;
                }
            }
            Log?.Invoke($"[脚本] 回放完成：{script.Name}");
        }
        catch (OperationCanceledException)
        {
            // Sends an up (3) at the last pointer position, so the device is not left pressed.
            if (down != null) _input.SendPointerNormalized(3, down.X, down.Y);
            Log?.Invoke($"[脚本] 回放已停止：{script.Name}");
        }
        finally
        {
            // Clears _runCts only if it still belongs to this run, so a newer run's source is left
            // in place.
            Interlocked.CompareExchange(ref _runCts, null, cts);
            cts.Dispose();
        }
    }

    public void StopRun()
    {
        // The source may already have been disposed by a finished run; that exception is ignored.
        try { _runCts?.Cancel(); } catch (ObjectDisposedException) { }
    }
}
