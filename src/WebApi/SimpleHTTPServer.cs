#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using ButtonGroup = GalneTra.ButtonGroup;
using WebButton = GalneTra.Button;
using WebTextBox = GalneTra.TextBox;
using WebComboBox = WebApi.ComboBox;

/// <summary>
/// The built-in web server: a control page at / and a JSON API at /api, built from the web
/// controls it is given. Requests are served on thread-pool threads.
/// </summary>
public class SimpleHTTPServer
{
    private readonly List<ButtonGroup> m_controls;
    private readonly object m_lock = new object();
    private readonly Thread m_thread;
    private HttpListener m_listener;
    private bool m_stopped;
    private bool m_hasStarted;
    private Exception m_startError;
    private Action<SimpleHTTPServer, Exception> m_started;

    /// <summary>Raised with the control id and the value a request sent.</summary>
    public event Action<string, string> OnApiCall;

    public int Port { get; }

    /// <summary>True when the server could only listen on localhost.</summary>
    public bool LocalOnly { get; private set; }

    public SimpleHTTPServer(int port, List<ButtonGroup> controls)
    {
        Port = port;
        m_controls = controls;
        m_thread = new Thread(Listen) { IsBackground = true, Name = "Web control" };
        m_thread.Start();
    }

    /// <summary>
    /// Raised once the server listens (error null) or could not (the error). A handler attached
    /// after that is called at once, so one attached right after the constructor never misses it.
    /// </summary>
    public event Action<SimpleHTTPServer, Exception> Started
    {
        add
        {
            bool done;
            lock (m_lock)
            {
                done = m_hasStarted;
                if (!done)
                    m_started += value;
            }
            if (done)
                value(this, m_startError);
        }
        remove
        {
            lock (m_lock)
                m_started -= value;
        }
    }

    public void Stop()
    {
        lock (m_lock)
        {
            m_stopped = true;
            m_listener?.Close();
        }
        if (Thread.CurrentThread != m_thread)
            m_thread.Join(2000);
    }

    public void SetButtonState(string id, bool state)
    {
        lock (m_lock)
        {
            foreach (var button in Buttons().Where(b => b.Id == id))
                button.State = state;
        }
    }

    public void SetTextBoxText(string id, string text)
    {
        lock (m_lock)
        {
            foreach (var box in m_controls.OfType<WebTextBox>().Where(t => t.Id == id))
                box.Text = text;
        }
    }

    private IEnumerable<WebButton> Buttons() =>
        m_controls.Where(g => g.Buttons != null).SelectMany(g => g.Buttons).Where(b => b != null);

    private void Listen()
    {
        HttpListener listener = null;
        Exception error = null;
        try
        {
            listener = Open("http://*:" + Port + "/");
        }
        catch (HttpListenerException e) when (e.ErrorCode == 5)
        {
            // Access denied: Windows allows http://*:port/ only with a URL reservation.
            try
            {
                listener = Open("http://localhost:" + Port + "/");
                LocalOnly = true;
            }
            catch (Exception inner)
            {
                error = inner;
            }
        }
        catch (Exception e)
        {
            error = e;
        }

        Action<SimpleHTTPServer, Exception> started;
        lock (m_lock)
        {
            if (m_stopped)
                listener?.Close();
            else
                m_listener = listener;
            m_hasStarted = true;
            m_startError = error;
            started = m_started;
        }
        started?.Invoke(this, error);
        if (error != null)
            return;

        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch
            {
                // Stop closed the listener.
                return;
            }
            ThreadPool.QueueUserWorkItem(_ => Serve(context));
        }
    }

    private static HttpListener Open(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        try
        {
            listener.Start();
        }
        catch (System.Net.Sockets.SocketException e)
        {
            // Mono reports a port in use as a socket error; Windows as an HttpListenerException.
            listener.Close();
            throw new HttpListenerException(e.ErrorCode, e.Message);
        }
        catch
        {
            listener.Close();
            throw;
        }
        return listener;
    }

    private void Serve(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod != "GET" || (path != "/" && path != "/api"))
            {
                Answer(response, 404, "text/plain", "Not found");
            }
            else if (path == "/")
            {
                string page;
                lock (m_lock)
                    page = Page();
                Answer(response, 200, "text/html", page);
            }
            else if (request.QueryString["id"] is string id)
            {
                Call(response, id, request.QueryString["value"]);
            }
            else
            {
                string json;
                lock (m_lock)
                    json = JsonConvert.SerializeObject(m_controls.Select(Describe), Formatting.Indented);
                Answer(response, 200, "application/json", json);
            }
        }
        catch (Exception e)
        {
            try { Answer(response, 500, "text/plain", e.Message); } catch { }
        }
    }

    private void Call(HttpListenerResponse response, string id, string value)
    {
        int status;
        lock (m_lock)
        {
            bool known = Buttons().Any(b => b.Id == id)
                || m_controls.OfType<WebTextBox>().Any(t => t.Id == id)
                || m_controls.OfType<WebComboBox>().Any(c => c.Id == id);
            status = !known ? 404 : value == null ? 400 : 200;
            if (status == 200)
            {
                foreach (var combo in m_controls.OfType<WebComboBox>().Where(c => c.Id == id))
                    combo.SelectedValue = value;
            }
        }
        if (status == 200)
            OnApiCall?.Invoke(id, value);
        Answer(response, status, "text/plain", status == 404 ? "No control " + id : status == 400 ? "A value is required" : "OK");
    }

    private static object Describe(ButtonGroup group)
    {
        var item = new Dictionary<string, object>
        {
            ["name"] = group.Name,
            ["buttons"] = (group.Buttons ?? new WebButton[0])
                .Select(b => new { name = b.Name, id = b.Id, state = b.State }).ToArray(),
        };
        if (group is WebTextBox box)
        {
            item["id"] = box.Id;
            item["type"] = box.Type;
            item["text"] = box.Text;
        }
        if (group is WebComboBox combo)
        {
            item["id"] = combo.Id;
            item["options"] = combo.Options ?? new string[0];
            item["selectedValue"] = combo.SelectedValue;
        }
        return item;
    }

    private string Page()
    {
        var html = new StringBuilder();
        html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><title>Studio Clock</title><style>")
            .Append("body{font-family:sans-serif;background:#181a1e;color:#e8eaee;margin:16px}")
            .Append("h2{font-size:15px;color:#a8aeb8;margin:18px 0 8px}")
            .Append("button{font-size:16px;padding:10px 16px;margin:0 8px 8px 0;border:2px solid #3c414a;border-radius:6px;background:#2a2e35;color:#e8eaee}")
            .Append("button.on{background:#3e8bff;border-color:#3e8bff}button[data-id=onair].on{background:#dc2626;border-color:#dc2626}")
            .Append("label{display:block;margin:6px 0}input,select{font-size:16px;padding:6px;margin-left:8px;background:#1c1e23;color:#e8eaee;border:1px solid #3c414a}")
            .Append("</style></head><body><h1>Studio Clock</h1>");
        foreach (var group in m_controls)
        {
            // A text box or combo box carries its name on its label instead.
            if (!(group is WebTextBox) && !(group is WebComboBox))
                html.Append("<h2>").Append(Html(group.Name)).Append("</h2>");
            foreach (var button in group.Buttons ?? new WebButton[0])
            {
                if (button == null)
                    continue;
                html.Append("<button data-id=\"").Append(Html(button.Id)).Append("\" class=\"").Append(button.State ? "on" : "off")
                    .Append("\" onclick=\"send(this.dataset.id, this.className != 'on')\">").Append(Html(button.Name)).Append("</button>");
            }
            if (group is WebTextBox box)
            {
                html.Append("<label>").Append(Html(box.Name)).Append("<input data-id=\"").Append(Html(box.Id))
                    .Append("\" type=\"").Append(Html(box.Type)).Append(box.Type == "time" ? "\" step=\"1" : "")
                    .Append("\" value=\"").Append(Html(box.Text)).Append("\" onchange=\"send(this.dataset.id, this.value)\"></label>");
            }
            if (group is WebComboBox combo)
            {
                html.Append("<label>").Append(Html(combo.Name)).Append("<select data-id=\"").Append(Html(combo.Id))
                    .Append("\" onchange=\"send(this.dataset.id, this.value)\">");
                foreach (var option in combo.Options ?? new string[0])
                {
                    html.Append("<option").Append(option == combo.SelectedValue ? " selected" : "").Append(">")
                        .Append(Html(option)).Append("</option>");
                }
                html.Append("</select></label>");
            }
        }
        // The page reads /api every second, so changes made in the app show here too.
        html.Append("<script>")
            .Append("function send(id,value){fetch('/api?id='+encodeURIComponent(id)+'&value='+encodeURIComponent(value)).then(refresh);}")
            .Append("function refresh(){fetch('/api').then(r=>r.json()).then(groups=>{for(const g of groups){")
            .Append("for(const b of g.buttons){const e=document.querySelector('button[data-id=\"'+b.id+'\"]');if(e)e.className=b.state?'on':'off';}")
            .Append("const e=g.id&&document.querySelector('[data-id=\"'+g.id+'\"]');")
            .Append("if(e&&e!==document.activeElement){const v='text' in g?g.text:g.selectedValue;if(v!=null&&e.value!==v)e.value=v;}}});}")
            .Append("setInterval(refresh,1000);</script></body></html>");
        return html.ToString();
    }

    private static string Html(string text) => WebUtility.HtmlEncode(text ?? "");

    private static void Answer(HttpListenerResponse response, int status, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = type + "; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.OutputStream.Close();
    }
}
