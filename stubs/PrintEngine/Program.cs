/*
 * STAND-IN for the Windows print engine, the printer drivers and the spooler, which cannot run here.
 * It answers one JSON request on standard input with one JSON reply on standard output, as
 * PrintActions.RunEngine expects, and keeps everything in files under RALDAVIO_PRINT_ENGINE_DATA
 * (default: engine-data beside it): printers.json (name, resolutions, thermal), printers/NAME.devmode
 * (the driver's DEVMODEW bytes, a plain A4 one made on first use), printers/NAME.xml (the driver's
 * PrintCapabilities, made on first use and copied to the file "out" names for the Print Ticket
 * stand-in) and spool/NAME/ID.json (a printed job with its copies, devmode, margins, borderless
 * compensation, booklet binding and thermal flag, beside its file copy). Nothing is sent to a device.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class Program
{
    static string Data => Environment.GetEnvironmentVariable("RALDAVIO_PRINT_ENGINE_DATA") ?? Path.Combine(AppContext.BaseDirectory, "engine-data");

    static int Main()
    {
        JsonObject reply;
        try { reply = Handle(JsonNode.Parse(Console.In.ReadToEnd())!.AsObject()); }
        catch (Exception ex) { reply = new JsonObject { ["ok"] = false, ["code"] = "ENGINE_ERROR", ["message"] = ex.Message }; }
        Console.Out.Write(reply.ToJsonString());
        return 0;
    }

    static string Safe(string printer) => Convert.ToBase64String(Encoding.UTF8.GetBytes(printer.ToLowerInvariant())).Replace('/', '_');

    static JsonArray Printers()
    {
        var file = Path.Combine(Data, "printers.json");
        if (!File.Exists(file))
        {
            Directory.CreateDirectory(Data);
            File.WriteAllText(file, """[{"name":"RaldaVio Laser","resolutions":[[300,300],[600,600],[1200,1200]]},{"name":"POS-80 Termica","resolutions":[[203,203]],"thermal":true}]""");
        }
        return JsonNode.Parse(File.ReadAllText(file))!.AsArray();
    }

    static JsonNode? Find(string? printer) =>
        Printers().FirstOrDefault(item => string.Equals((string?)item!["name"], printer, StringComparison.OrdinalIgnoreCase));

    /// <summary>The driver's current DEVMODEW: 220 public bytes, A4 portrait at 600 dpi in colour, simplex.</summary>
    static byte[] Devmode(string printer)
    {
        var file = Path.Combine(Data, "printers", Safe(printer) + ".devmode");
        if (File.Exists(file)) return File.ReadAllBytes(file);
        var devmode = new byte[220];
        Encoding.Unicode.GetBytes(printer.Length > 31 ? printer[..31] : printer).CopyTo(devmode, 0);
        void Short(int offset, int value) => BitConverter.GetBytes((short)value).CopyTo(devmode, offset);
        Short(68, 220);
        BitConverter.GetBytes(0x0001u | 0x0002u | 0x0400u | 0x0800u | 0x1000u | 0x2000u).CopyTo(devmode, 72);
        Short(76, 1); Short(78, 9); Short(90, 600); Short(92, 2); Short(94, 1); Short(96, 600);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, devmode);
        return devmode;
    }

    /// <summary>
    /// The driver's PrintCapabilities document, a plain one written on first use: trays, qualities,
    /// two-sided printing and media; a thermal printer has one roll, prints one side, and names its
    /// duplex feature DocumentDuplex. Options without a display name are named by their key.
    /// </summary>
    static string Capabilities(string printer, bool thermal)
    {
        var file = Path.Combine(Data, "printers", Safe(printer) + ".xml");
        if (File.Exists(file)) return file;
        static string Option(string key, string? name = null) => $"<psf:Option name=\"psk:{key}\">" +
            (name is null ? "" : $"<psf:Property name=\"psk:DisplayName\"><psf:Value xsi:type=\"xsd:string\">{name}</psf:Value></psf:Property>") + "</psf:Option>";
        static string Feature(string name, params string[] options) => $"<psf:Feature name=\"psk:{name}\">{string.Concat(options)}</psf:Feature>";
        var features = thermal
            ? Feature("PageInputBin", Option("Roll", "Bobina")) + Feature("PageOutputQuality", Option("Normal", "Normal"))
                + Feature("DocumentDuplex", Option("OneSided")) + Feature("PageMediaType", Option("Continuous"))
            : Feature("JobInputBin", Option("AutoSelect", "Seleção automática")) + Feature("PageInputBin", Option("Tray1", "Bandeja 1"), Option("Manual", "Alimentação manual"))
                + Feature("PageOutputQuality", Option("Draft", "Rascunho"), Option("Normal", "Padrão"), Option("High"))
                + Feature("JobDuplexAllDocumentsContiguously", Option("OneSided"), Option("TwoSidedLongEdge"), Option("TwoSidedShortEdge"))
                + Feature("PageMediaType", Option("Plain", "Papel comum"), Option("Photographic", "Papel fotográfico"));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><psf:PrintCapabilities version=\"1\" " +
            "xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\" " +
            "xmlns:psk=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords\" " +
            "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" + features + "</psf:PrintCapabilities>");
        return file;
    }

    static JsonObject Handle(JsonObject request)
    {
        var action = (string?)request["action"];
        if (action == "list_printers")
            return new JsonObject { ["ok"] = true, ["printers"] = new JsonArray(Printers().Select(item => (JsonNode?)JsonValue.Create((string?)item!["name"])).ToArray()) };
        var printer = (string?)request["printer"] ?? "";
        if (Find(printer) is not { } found) return new JsonObject { ["ok"] = false, ["code"] = "CANCEL_FAILED", ["message"] = "Impressora não encontrada: " + printer };
        var spool = Path.Combine(Data, "spool", Safe(printer));
        switch (action)
        {
            case "get_devmode":
                return new JsonObject { ["ok"] = true, ["devmode"] = Convert.ToBase64String(Devmode(printer)), ["resolutions"] = found["resolutions"]!.DeepClone() };
            case "get_capabilities":
                File.Copy(Capabilities(printer, (bool?)found["thermal"] == true), (string?)request["out"] ?? "", true);
                return new JsonObject { ["ok"] = true };
            case "print":
            {
                var file = (string?)request["path"] ?? "";
                if (!File.Exists(file)) return new JsonObject { ["ok"] = false, ["message"] = "Arquivo não encontrado." };
                Directory.CreateDirectory(spool);
                var id = Directory.GetFiles(spool, "*.json").Select(name => int.Parse(Path.GetFileNameWithoutExtension(name))).DefaultIfEmpty(0).Max() + 1;
                File.Copy(file, Path.Combine(spool, id + Path.GetExtension(file)));
                var job = new JsonObject { ["id"] = id, ["document"] = Path.GetFileName(file), ["devmode"] = (string?)request["devmode"], ["state"] = "queued" };
                foreach (var option in new[] { "copies", "margins", "borderless", "binding", "thermal" }) job[option] = request[option]?.DeepClone();
                File.WriteAllText(Path.Combine(spool, id + ".json"), job.ToJsonString());
                return new JsonObject { ["ok"] = true, ["spoolerJobId"] = id, ["devmode"] = (string?)request["devmode"] };
            }
            case "job_status":
            {
                var file = Path.Combine(spool, (int?)request["spoolerJobId"] + ".json");
                return File.Exists(file)
                    ? new JsonObject { ["ok"] = true, ["found"] = true, ["state"] = (string?)JsonNode.Parse(File.ReadAllText(file))!["state"] }
                    : new JsonObject { ["ok"] = true, ["found"] = false, ["state"] = "not-found" };
            }
            case "cancel_print_job":
            {
                var file = Path.Combine(spool, (int?)request["spoolerJobId"] + ".json");
                if (!File.Exists(file)) return new JsonObject { ["ok"] = true, ["cancelled"] = false, ["found"] = false, ["state"] = "not-found" };
                foreach (var part in Directory.GetFiles(spool, (int?)request["spoolerJobId"] + ".*")) File.Delete(part);
                return new JsonObject { ["ok"] = true, ["cancelled"] = true, ["found"] = true, ["state"] = "deleted" };
            }
        }
        return new JsonObject { ["ok"] = false, ["code"] = "BAD_ARGS", ["message"] = "Ação desconhecida do motor." };
    }
}
