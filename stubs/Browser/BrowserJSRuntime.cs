// Stand-in for the web browser behind a Blazor app's IJSRuntime. It runs the JavaScript the library sends
// (identifiers such as `localStorage.getItem` and `eval` strings) in a Jint engine over in-memory page state
// (browser.js: localStorage, sessionStorage, document.cookie, document elements, navigator.onLine,
// navigator.clipboard, window globals and events). Arguments and results cross as JSON with the web defaults
// Blazor uses; a DotNetObjectReference argument reaches JS with invokeMethodAsync, which calls its [JSInvokable]
// method.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jint;
using Jint.Native;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Microsoft.JSInterop.Infrastructure;

namespace BrinoRex.Stubs.Browser;

/// <summary>
/// An <see cref="IJSRuntime"/> over a browser page simulated in Jint.
/// </summary>
public sealed class BrowserJSRuntime : IJSRuntime
{
    private readonly object _gate = new();
    private readonly Engine _engine = new();
    private readonly JsValue _invoke;
    private readonly JsValue _setOnline;
    private readonly CookieJar _cookies;
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web);
    private readonly Dictionary<long, object> _objects = new();
    private readonly Dictionary<object, long> _objectIds = new(ReferenceEqualityComparer.Instance);
    private readonly List<Task> _dotNetCalls = new();

    /// <summary>
    /// Opens a page; when a <paramref name="navigation"/> is given, cookies follow its current path.
    /// </summary>
    public BrowserJSRuntime(NavigationManager? navigation = null)
    {
        _cookies = new CookieJar(() => navigation?.Uri ?? "https://localhost/");
        _json.Converters.Add(new DotNetObjectReferenceConverterFactory(this));

        using var stream = typeof(BrowserJSRuntime).Assembly.GetManifestResourceStream("browser.js")!;
        var script = new StreamReader(stream).ReadToEnd();
        var host = new JsObject(_engine);
        host.Set("log", JsValue.FromObject(_engine, new Action<string>(Console.WriteLine)));
        host.Set("getCookies", JsValue.FromObject(_engine, new Func<string>(_cookies.Get)));
        host.Set("setCookie", JsValue.FromObject(_engine, new Action<string>(_cookies.Set)));
        host.Set("invokeDotNet", JsValue.FromObject(_engine, new Action<double, string, string, JsValue, JsValue>(InvokeDotNet)));
        var page = _engine.Invoke(_engine.Evaluate(script), host).AsObject();
        _invoke = page.Get("invoke");
        _setOnline = page.Get("setOnline");
    }

    /// <inheritdoc />
    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        => InvokeAsync<TValue>(identifier, CancellationToken.None, args);

    /// <inheritdoc />
    public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
    {
        var result = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var argsJson = JsonSerializer.Serialize(args ?? [], _json);
        lock (_gate)
        {
            _engine.Invoke(_invoke, identifier, argsJson,
                new Action<string?>(json => result.TrySetResult(json)),
                new Action<string>(message => result.TrySetException(new JSException(message))));
            _engine.Advanced.ProcessTasks();
        }
        // The token only stops the wait in ReadResultAsync, and the JavaScript has already run by
        // then, even for a token canceled before the call. Blazor's JSRuntime differs: it returns
        // a canceled task without invoking JS when the token is already canceled.
        return new ValueTask<TValue>(ReadResultAsync<TValue>(result.Task, cancellationToken));
    }

    /// <summary>
    /// Switches navigator.onLine and fires `online` or `offline` on window; completes when the .NET methods the
    /// listeners called have finished.
    /// </summary>
    public async Task SetOnlineAsync(bool online)
    {
        Task[] calls;
        lock (_gate)
        {
            _dotNetCalls.Clear();
            _engine.Invoke(_setOnline, online);
            _engine.Advanced.ProcessTasks();
            calls = _dotNetCalls.ToArray();
        }
        await Task.WhenAll(calls);
    }

    private async Task<TValue> ReadResultAsync<TValue>(Task<string?> json, CancellationToken cancellationToken)
    {
        var text = await json.WaitAsync(cancellationToken);
        if (typeof(TValue) == typeof(IJSVoidResult))
            return default!;
        return JsonSerializer.Deserialize<TValue>(text ?? "null", _json)!;
    }

    // The .NET side of DotNetObject.invokeMethodAsync: call the [JSInvokable] method and settle the JS promise.
    private void InvokeDotNet(double id, string method, string argsJson, JsValue resolve, JsValue reject)
    {
        Task<string?> call;
        try
        {
            call = CallJSInvokableAsync((long)id, method, argsJson);
        }
        catch (Exception ex)
        {
            call = Task.FromException<string?>(ex is TargetInvocationException { InnerException: { } inner } ? inner : ex);
        }
        _dotNetCalls.RemoveAll(t => t.IsCompletedSuccessfully);
        _dotNetCalls.Add(call);
        if (call.IsCompleted)
        {
            Settle(call, resolve, reject);
            return;
        }
        call.ContinueWith(done =>
        {
            lock (_gate)
            {
                Settle(done, resolve, reject);
                _engine.Advanced.ProcessTasks();
            }
        }, TaskScheduler.Default);
    }

    private void Settle(Task<string?> call, JsValue resolve, JsValue reject)
    {
        if (call.IsCompletedSuccessfully)
            _engine.Invoke(resolve, call.Result);
        else
            _engine.Invoke(reject, call.Exception?.GetBaseException().Message ?? "The call was canceled.");
    }

    private Task<string?> CallJSInvokableAsync(long id, string method, string argsJson)
    {
        if (!_objects.TryGetValue(id, out var reference))
            throw new ArgumentException($"There is no tracked object with id '{id}'.");
        var target = reference.GetType().GetProperty("Value")!.GetValue(reference)!;
        var info = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .SingleOrDefault(m => m.GetCustomAttribute<JSInvokableAttribute>() is { } a && (a.Identifier ?? m.Name) == method)
            ?? throw new ArgumentException($"The type '{target.GetType().Name}' does not contain a public invokable method with [JSInvokableAttribute(\"{method}\")].");
        var parameters = info.GetParameters();
        var values = JsonSerializer.Deserialize<JsonElement[]>(argsJson, _json)!;
        if (values.Length != parameters.Length)
            throw new ArgumentException($"The call to '{method}' expects '{parameters.Length}' parameters, but received '{values.Length}'.");
        var args = parameters.Select((p, i) => values[i].Deserialize(p.ParameterType, _json)).ToArray();
        return ToJsonAsync(info.Invoke(target, args), info.ReturnType);
    }

    private async Task<string?> ToJsonAsync(object? result, Type returnType)
    {
        if (result is ValueTask valueTask)
            result = valueTask.AsTask();
        else if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(ValueTask<>))
            (result, returnType) = (returnType.GetMethod("AsTask")!.Invoke(result, null), typeof(Task<>).MakeGenericType(returnType.GetGenericArguments()));
        if (result is Task task)
        {
            await task;
            if (!returnType.IsGenericType)
                return null;
            result = returnType.GetProperty("Result")!.GetValue(task);
        }
        return returnType == typeof(void) ? null : JsonSerializer.Serialize(result, _json);
    }

    private long Track(object reference)
    {
        lock (_objects)
        {
            if (!_objectIds.TryGetValue(reference, out var id))
            {
                // Ids come from the count of tracked objects, and no entry is ever removed.
                // Disposing a DotNetObjectReference therefore releases nothing in this stub,
                // unlike Blazor's JSRuntime, where Dispose untracks the reference.
                id = _objects.Count + 1;
                _objects[id] = reference;
                _objectIds[reference] = id;
            }
            return id;
        }
    }

    // DotNetObjectReference<T> crosses to JS as { "__dotNetObject": id }, as in Blazor.
    private sealed class DotNetObjectReferenceConverterFactory(BrowserJSRuntime runtime) : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert)
            => typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(DotNetObjectReference<>);

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
            => (JsonConverter)Activator.CreateInstance(
                typeof(DotNetObjectReferenceConverter<>).MakeGenericType(typeToConvert.GetGenericArguments()), runtime)!;
    }

    private sealed class DotNetObjectReferenceConverter<T>(BrowserJSRuntime runtime) : JsonConverter<DotNetObjectReference<T>>
        where T : class
    {
        public override DotNetObjectReference<T>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var id = JsonElement.ParseValue(ref reader).GetProperty("__dotNetObject").GetInt64();
            lock (runtime._objects)
                return (DotNetObjectReference<T>)runtime._objects[id];
        }

        public override void Write(Utf8JsonWriter writer, DotNetObjectReference<T> value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WriteNumber("__dotNetObject", runtime.Track(value));
            writer.WriteEndObject();
        }
    }
}
