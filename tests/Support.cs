/*
 * Test helpers: a loopback HTTP server with scripted answers and reflection and message-loop tools
 * for driving WinForms code. Loopback serves each request on its own task and counts them, and
 * Reach calls private members, pumps messages until a condition holds, and answers modal dialogs
 * from a timer. Parallel runs are switched off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The tests share the player's data folder, its VLC folder and the WinForms thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A web server on loopback that answers each request with the handler's text, or 404 for null.
/// </summary>
sealed class Loopback : IDisposable {
    readonly HttpListener listener = new HttpListener();
    public readonly string Url;
    /// <summary>
    /// Counts every request, 404s included, and is raised before the handler runs.
    /// </summary>
    public int Requests;

    /// <summary>
    /// A null from the handler becomes a 404 with an empty body.
    /// </summary>
    public Loopback(Func<HttpListenerContext, string> handler) : this(c => Reply(c, handler(c))) { }
    public static void Reply(HttpListenerContext c, string text) {
        if (text == null) { c.Response.StatusCode = 404; return; }
        byte[] body = Encoding.UTF8.GetBytes(text);
        c.Response.ContentLength64 = body.Length; c.Response.OutputStream.Write(body, 0, body.Length);
    }
    public Loopback(Action<HttpListenerContext> handler) {
        // Binding to port 0 lets the system pick a free port, which is released again for
        // HttpListener to claim.
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
        listener.Prefixes.Add(Url); listener.Start();
        Task.Run(delegate {
            while (listener.IsListening) {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, which ends the accept loop.
                try { c = listener.GetContext(); } catch (Exception) { return; }
                Interlocked.Increment(ref Requests);
                // Each request runs on its own task; handler errors are dropped and the response
                // is always closed so the client never hangs.
                Task.Run(delegate { try { handler(c); } catch (Exception) { } finally { try { c.Response.Close(); } catch (Exception) { } } });
            }
        });
    }
    public void Dispose() { listener.Close(); }
}

static class Reach {
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
    public static object Call(object target, string name, params object[] args) {
        var type = target as Type ?? target.GetType();
        // Takes the first method whose name and parameter count match, ignoring parameter types; a
        // Type target calls a static method.
        return type.GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length).Invoke(target is Type ? null : target, args);
    }
    /// <summary>
    /// Fields are looked up on the runtime type only, not on base classes.
    /// </summary>
    public static T Get<T>(object target, string name) { return (T)target.GetType().GetField(name, All).GetValue(target); }
    public static void Set(object target, string name, object value) { target.GetType().GetField(name, All).SetValue(target, value); }
    /// <summary>
    /// Runs the WinForms message loop until the task ends.
    /// </summary>
    public static void Wait(Task task) { Until(() => task.IsCompleted); task.GetAwaiter().GetResult(); }
    public static void Until(Func<bool> done) {
        var limit = DateTime.UtcNow.AddSeconds(30);
        // Messages are pumped every 10 ms for up to 30 seconds, so posted callbacks and timers
        // keep running.
        while (!done() && DateTime.UtcNow < limit) { Application.DoEvents(); Thread.Sleep(10); }
        // A condition still false at the deadline fails the test.
        Assert.True(done());
    }
    /// <summary>
    /// Depth-first, each control is followed by all its descendants.
    /// </summary>
    public static IEnumerable<T> Find<T>(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Find<Control>(c))).OfType<T>(); }
    /// <summary>
    /// Hands the next modal window, a message box included, to act while its loop runs.
    /// </summary>
    public static void Answer(Action<Form> act) {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += delegate {
            // The timer ticks inside the dialog's own message loop and picks the newest modal form
            // not yet answered.
            var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.DialogResult == DialogResult.None);
            if (dialog == null) return;
            // Disposing first means each call answers one dialog; a nested Answer inside act arms
            // the next.
            timer.Dispose(); act(dialog);
        };
        timer.Start();
    }
}
