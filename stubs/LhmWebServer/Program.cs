// Stand-in for LibreHardwareMonitor's remote web server, so remote tabs run on this Linux machine.
// Serves GET /data.json on http://127.0.0.1:PORT (PORT = first argument, default 8085), a node tree
// built from the stand-in library's live readings, refreshed before each response.
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using LibreHardwareMonitor.Hardware;

// On each request the handler locks the tree, updates every hardware item through the visitor, and
// restarts the id counter, so ids run from 0 in depth-first creation order within each response.
// The response nests a root node, the machine node, each hardware item with its sub-hardware, and
// one group node per sensor type holding that type's sensors. Min and Max come from a dictionary
// keyed by sensor identifier that lasts across requests and only widens when a sensor has a value.
// The computer is closed once the host stops.
var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 8085;

var computer = new Computer { IsCpuEnabled = true, IsMemoryEnabled = true, IsStorageEnabled = true };
computer.Open();
var tree = new SensorTree(computer);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();
app.MapGet("/data.json", () => Results.Text(tree.Render(), "application/json; charset=utf-8"));
app.Lifetime.ApplicationStopped.Register(computer.Close);
Console.WriteLine($"serving http://127.0.0.1:{port}/data.json");
app.Run();

sealed class SensorTree(Computer computer)
{
    private static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly Dictionary<string, (float Min, float Max)> _range = [];
    private readonly Lock _gate = new();
    private int _nextId;

    public string Render()
    {
        lock (_gate)
        {
            computer.Accept(new UpdateVisitor());
            _nextId = 0;
            var root = Node("Sensor", "", "", "", "");
            var machine = Node(Environment.MachineName, "", "", "", "images_icon/computer.png");
            Children(root).Add(machine);
            foreach (var hw in computer.Hardware) Children(machine).Add(HardwareNode(hw));
            return root.ToJsonString(Options);
        }
    }

    private JsonObject HardwareNode(IHardware hw)
    {
        var node = Node(hw.Name, "", "", "", Icon(hw.HardwareType));
        node.Insert(6, "HardwareId", hw.Identifier.ToString());
        foreach (var sub in hw.SubHardware) Children(node).Add(HardwareNode(sub));
        foreach (var group in hw.Sensors.GroupBy(s => s.SensorType).OrderBy(g => g.Key))
        {
            var groupNode = Node(GroupName(group.Key), "", "", "", "");
            foreach (var s in group) Children(groupNode).Add(SensorNode(s));
            Children(node).Add(groupNode);
        }
        return node;
    }

    private JsonObject SensorNode(ISensor s)
    {
        var id = s.Identifier.ToString();
        string min = "-", value = "-", max = "-";
        if (s.Value is { } v)
        {
            var r = _range.TryGetValue(id, out var old) ? (Math.Min(old.Min, v), Math.Max(old.Max, v)) : (v, v);
            _range[id] = r;
            (min, value, max) = (Format(s.SensorType, r.Item1), Format(s.SensorType, v), Format(s.SensorType, r.Item2));
        }
        var node = Node(s.Name, min, value, max, "");
        node.Insert(6, "SensorId", id);
        node.Insert(7, "Type", s.SensorType.ToString());
        return node;
    }

    private JsonObject Node(string text, string min, string value, string max, string image) => new()
    {
        ["id"] = _nextId++,
        ["Text"] = text,
        ["Min"] = min,
        ["Value"] = value,
        ["Max"] = max,
        ["ImageURL"] = image,
        ["Children"] = new JsonArray(),
    };

    private static JsonArray Children(JsonObject node) => (JsonArray)node["Children"]!;

    private static string Icon(HardwareType t) => t switch
    {
        HardwareType.Cpu => "images_icon/cpu.png",
        HardwareType.Memory => "images_icon/ram.png",
        HardwareType.Storage => "images_icon/hdd.png",
        HardwareType.GpuNvidia => "images_icon/nvidia.png",
        HardwareType.GpuAti => "images_icon/ati.png",
        HardwareType.GpuIntel => "images_icon/intel.png",
        HardwareType.Network => "images_icon/nic.png",
        HardwareType.Motherboard => "images_icon/mainboard.png",
        _ => "images_icon/chip.png",
    };

    private static string GroupName(SensorType t) => t switch
    {
        SensorType.Voltage => "Voltages",
        SensorType.Current => "Currents",
        SensorType.Power => "Powers",
        SensorType.Clock => "Clocks",
        SensorType.Temperature => "Temperatures",
        SensorType.Frequency => "Frequencies",
        SensorType.Fan => "Fans",
        SensorType.Flow => "Flows",
        SensorType.Control => "Controls",
        SensorType.Level => "Levels",
        SensorType.Factor => "Factors",
        SensorType.SmallData => "Data",
        _ => t.ToString(), // Load, Data, Throughput, Energy, Noise, Humidity
    };

    private static string Format(SensorType t, float v)
    {
        string F(double x, string unit) => x.ToString("F1", CultureInfo.InvariantCulture) + " " + unit;
        return t switch
        {
            SensorType.Voltage => v.ToString("F3", CultureInfo.InvariantCulture) + " V",
            SensorType.Current => F(v, "A"),
            SensorType.Power => F(v, "W"),
            SensorType.Clock => F(v, "MHz"),
            SensorType.Temperature => F(v, "°C"),
            SensorType.Load or SensorType.Control or SensorType.Level or SensorType.Humidity => F(v, "%"),
            SensorType.Frequency => F(v, "Hz"),
            SensorType.Fan => F(v, "RPM"),
            SensorType.Flow => F(v, "L/h"),
            SensorType.Data => F(v, "GB"),
            SensorType.SmallData => F(v, "MB"),
            SensorType.Throughput => v < 1024 * 1024 ? F(v / 1024, "KB/s") : F(v / (1024 * 1024), "MB/s"),
            SensorType.Energy => F(v, "mWh"),
            SensorType.Noise => F(v, "dBA"),
            _ => v.ToString("F1", CultureInfo.InvariantCulture),
        };
    }

    private sealed class UpdateVisitor : IVisitor
    {
        public void VisitComputer(IComputer c) => c.Traverse(this);
        public void VisitHardware(IHardware h) { h.Update(); h.Traverse(this); }
        public void VisitSensor(ISensor s) { }
        public void VisitParameter(IParameter p) { }
    }
}
