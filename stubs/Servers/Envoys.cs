// Stand-in: the Envoy gateways on the installer's LAN. Each address in seed/envoys.json
// (127.0.0.2, 127.0.0.3, ...) is one Envoy with its serial, part number and software version; its
// state (provisioned devices, grid profile md5, uploads, upgrade, sessions) is kept in the Store.
// No password is checked (the app's digest authenticator only answers a challenge, none is sent).
//
// Calls answered, on any port (80, :9094, :8888):
//   GET /info                                   envoy_info XML
//   GET /ivp/mod                                {"devlist":[...]}
//   GET|PUT|DELETE /prov                        provisioning report; PUT adds, DELETE removes the sns in the body (all without a body)
//   DELETE /ivp/peb/newscan, PUT /ivp/tpm/select|unselect, PUT /prov/peb/startnewsite
//   GET /installer/agf/index.json               {"last_package_profile_md5sum"} of the last uploaded profile package
//   POST /installer/agf/upload_profile_package  multipart file
//   POST /installer/upload.json, POST /installer/xapi?f=upload        multipart Envoy software file
//   GET /installer/upgrade_start|upgrade_status, /installer/xapi?f=api_version|upgrade_init|upgrade_start|upgrade_status
//       an upgrade finishes two seconds after its start and raises the software version to the one
//       in the uploaded package name (-vMM.mm.pp); with only a pre-upgrade script (.rb) uploaded, it runs at once
//   GET|DELETE /api/v1/sessions[?sessionId=]
// The installer page, for the web view stand-in:
//   GET /installer/setup/home?...               HTML page defining EnvoyBackboneApp (envoyUIReady,
//       report.gotAllResponses, report.generateReport, report.previewReport, getAjaxErrors,
//       getAjaxTimeouts, getErrorCounts) with the report inlined, links to the profile preview
//       (.../showprofile) and to contextual help (.../help/connect); sets the sessionId cookie
//   GET /installer/toolkit/state.json           {"ready":true,"gotAllResponses":true,"sessionId"}
//   GET /installer/toolkit/report.json          the report (EnvoyReport shape, in the form of the Envoy's
//       release) built from the provisioned devices
//   GET /installer/toolkit/errors.json          {"ajaxErrors":[],"ajaxTimeouts":[],"errorCounts":{"errors":0,"timeouts":0}}
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Servers
{
    public class Envoys
    {
        readonly Store store;

        public Envoys(Store store) { this.store = store; }

        public JsonObject DeviceAt(string host)
        {
            lock (store)
                return store.Map("devices").Select(kv => kv.Value as JsonObject).FirstOrDefault(d => (string)d["address"] == host);
        }

        public Response Handle(Request r, JsonObject d)
        {
            lock (store)
            {
                var resp = Route(r, d);
                if (r.Method != "GET" && r.Method != "HEAD" || r.Path.Contains("upgrade") || r.Query.ContainsKey("f") || r.Path.StartsWith("/installer/setup")) store.Save();
                return resp;
            }
        }

        static Response Ok(JsonNode n) => Response.Json(200, n.ToJsonString(Store.Compact));
        static JsonObject Done() => new JsonObject { ["message_key"] = "task.complete" };

        Response Route(Request r, JsonObject d)
        {
            var p = r.Path.TrimEnd('/');
            string m = r.Method;
            var f = r.Query.GetValueOrDefault("f");
            switch (p)
            {
                case "/info": return Response.Text(200, InfoXml(d), "application/xml");
                case "/ivp/mod":
                    return Ok(new JsonObject { ["devlist"] = new JsonArray(Prov(d).Select(x => (JsonNode)new JsonObject { ["sn"] = (string)x["sn"], ["dev_type"] = (int)x["dev_type"] }).ToArray()) });
                case "/prov":
                    if (m == "PUT" || m == "POST") ChangeProv(d, r.BodyText, true);
                    else if (m == "DELETE")
                    {
                        if (r.Body.Length == 0) Prov(d).Clear(); else ChangeProv(d, r.BodyText, false);
                    }
                    return Ok(ProvReport(d));
                case "/ivp/peb/newscan": d["scans"] = ((int?)d["scans"] ?? 0) + 1; return Ok(Done());
                case "/ivp/tpm/select": d["tpm_selected"] = true; return Ok(Done());
                case "/ivp/tpm/unselect": d["tpm_selected"] = false; return Ok(Done());
                case "/prov/peb/startnewsite": Prov(d).Clear(); return Ok(Done());
                case "/installer/agf/index.json": return Ok(new JsonObject { ["last_package_profile_md5sum"] = (string)d["agf_md5"] ?? "" });
                case "/installer/agf/upload_profile_package":
                    {
                        var file = FilePart(r);
                        if (file == null) return Response.Json(400, "{\"message\":\"no file\"}");
                        d["agf_md5"] = Convert.ToHexString(MD5.HashData(file.Value.data)).ToLowerInvariant();
                        return Ok(new JsonObject { ["message"] = "success", ["md5"] = (string)d["agf_md5"] });
                    }
                case "/installer/upload.json": return Upload(r, d);
                case "/installer/upgrade_start": return Ok(StartUpgrade(d));
                case "/installer/upgrade_status": return Ok(UpgradeStatus(d));
                case "/installer/xapi":
                    switch (f)
                    {
                        case "upload": return Upload(r, d);
                        case "api_version":
                            return SoftwareVersion(d) >= new Version(5, 0)
                                ? Ok(new JsonObject { ["timestamp"] = Store.Now, ["serial_num"] = (string)d["serial"], ["api_version"] = "1.0.0", ["api_implementation"] = "stand-in" })
                                : Response.Json(404, "{\"message\":\"not supported\"}");
                        case "upgrade_init": d["uploads"] = new JsonArray(); return Ok(new JsonObject { ["status_code"] = 200, ["serial_num"] = (string)d["serial"] });
                        case "upgrade_start": return Ok(StartUpgrade(d));
                        case "upgrade_status": return Ok(UpgradeStatus(d));
                    }
                    return Response.Json(404, "{\"message\":\"unknown function\"}");
                case "/api/v1/sessions":
                    {
                        var sessions = Sessions(d);
                        if (m == "DELETE")
                        {
                            var id = r.Query.GetValueOrDefault("sessionId");
                            foreach (var s in sessions.Where(x => id == null || (string)x == id).ToList()) sessions.Remove(s);
                        }
                        return Ok(new JsonObject { ["sessions"] = sessions.DeepClone() });
                    }
                case "/installer/setup/home": return HomePage(d);
                case "/installer/toolkit/state.json": return Ok(new JsonObject { ["ready"] = true, ["gotAllResponses"] = true, ["sessionId"] = (string)Sessions(d).LastOrDefault() });
                case "/installer/toolkit/report.json": return Ok(Report(d));
                case "/installer/toolkit/errors.json": return Response.Json(200, ErrorsJson);
            }
            return Response.Json(404, "{\"message\":\"not found\"}");
        }

        const string ErrorsJson = "{\"ajaxErrors\":[],\"ajaxTimeouts\":[],\"errorCounts\":{\"errors\":0,\"timeouts\":0}}";

        static JsonArray Prov(JsonObject d) => d["prov"] as JsonArray ?? (JsonArray)(d["prov"] = new JsonArray());
        static JsonArray Sessions(JsonObject d) => d["sessions"] as JsonArray ?? (JsonArray)(d["sessions"] = new JsonArray());

        static Version SoftwareVersion(JsonObject d)
        {
            var mm = Regex.Match((string)d["software"] ?? "", @"(\d+)\.(\d+)\.(\d+)");
            return mm.Success ? new Version(int.Parse(mm.Groups[1].Value), int.Parse(mm.Groups[2].Value), int.Parse(mm.Groups[3].Value)) : new Version(0, 0, 0);
        }

        static string InfoXml(JsonObject d)
        {
            var v = SoftwareVersion(d);
            var sb = new StringBuilder("<?xml version='1.0' encoding='UTF-8'?>\n<envoy_info>\n");
            sb.Append("  <time>").Append(Store.Now).Append("</time>\n");
            sb.Append("  <device>\n    <sn>").Append(d["serial"]).Append("</sn>\n    <pn>").Append(d["part_number"]).Append("</pn>\n");
            sb.Append("    <software>").Append(d["software"]).Append("</software>\n    <imeter>").Append((bool?)d["imeter"] == true ? "true" : "false").Append("</imeter>\n  </device>\n");
            if ((string)d["mode"] != null) sb.Append("  <mode>").Append(d["mode"]).Append("</mode>\n");
            // "app" carries the software version, with the build number the upgrade server's
            // pkg_versions.xml gives that version (major*10000 + minor*100 + point); "security" is current.
            sb.Append("  <package name=\"app\">\n    <pn>500-00002-r01</pn>\n    <version>").Append(v.Major.ToString("00")).Append('.').Append(v.Minor.ToString("00")).Append('.').Append(v.Build.ToString("00"))
              .Append("</version>\n    <build>").Append(v.Major * 10000 + v.Minor * 100 + v.Build).Append("</build>\n  </package>\n");
            sb.Append("  <package name=\"security\">\n    <pn>500-00016-r01</pn>\n    <version>02.00.00</version>\n    <build>1</build>\n  </package>\n</envoy_info>\n");
            return sb.ToString();
        }

        static void ChangeProv(JsonObject d, string body, bool add)
        {
            if (string.IsNullOrWhiteSpace(body)) return;
            var report = JsonNode.Parse(body);
            var prov = Prov(d);
            foreach (var dt in report?["dev_types"]?.AsArray() ?? new JsonArray())
                foreach (var pn in dt["part_nums"]?.AsArray() ?? new JsonArray())
                    foreach (var sn in pn["serial_nums"]?.AsArray() ?? new JsonArray())
                    {
                        var serial = (string)sn["sn"];
                        var existing = prov.FirstOrDefault(x => (string)x["sn"] == serial);
                        if (existing != null) prov.Remove(existing);
                        if (add)
                            prov.Add(new JsonObject { ["dev_type"] = int.Parse(dt["dev_type"].ToString()), ["part_num"] = (string)pn["part_num"], ["sn"] = serial, ["aid"] = serial.Length > 6 ? serial.Substring(serial.Length - 6) : serial });
                    }
        }

        static JsonObject ProvReport(JsonObject d)
        {
            var types = new JsonArray();
            foreach (var byType in Prov(d).GroupBy(x => (int)x["dev_type"]).OrderBy(g => g.Key))
            {
                var parts = new JsonArray();
                foreach (var byPart in byType.GroupBy(x => (string)x["part_num"]))
                    parts.Add(new JsonObject
                    {
                        ["part_num"] = byPart.Key, ["tan"] = "", ["num_serial_nums"] = byPart.Count(),
                        ["serial_nums"] = new JsonArray(byPart.Select(x => (JsonNode)new JsonObject { ["sn"] = (string)x["sn"], ["admin_state"] = 1, ["aid"] = (string)x["aid"] }).ToArray())
                    });
                types.Add(new JsonObject { ["dev_type"] = byType.Key, ["num_part_nums"] = parts.Count, ["part_nums"] = parts });
            }
            return new JsonObject { ["envoy_sn"] = (string)d["serial"], ["num_dev_types"] = types.Count, ["dev_types"] = types };
        }

        /// <summary>The first file part of a multipart/form-data body.</summary>
        static (string name, byte[] data)? FilePart(Request r)
        {
            var mm = Regex.Match(r.Header("Content-Type") ?? "", @"boundary=""?([^"";]+)""?");
            if (!mm.Success) return null;
            var boundary = Encoding.ASCII.GetBytes("--" + mm.Groups[1].Value);
            var body = r.Body;
            int start = IndexOf(body, boundary, 0);
            while (start >= 0)
            {
                int headEnd = IndexOf(body, "\r\n\r\n"u8.ToArray(), start);
                if (headEnd < 0) return null;
                var head = Encoding.UTF8.GetString(body, start, headEnd - start);
                int next = IndexOf(body, boundary, headEnd + 4);
                if (next < 0) return null;
                var fn = Regex.Match(head, @"filename=""?([^"";\r\n]+)""?");
                if (fn.Success)
                    return (fn.Groups[1].Value, body[(headEnd + 4)..(next - 2)]);
                start = next;
            }
            return null;
        }

        static int IndexOf(byte[] hay, byte[] needle, int from)
        {
            for (int i = from; i <= hay.Length - needle.Length; i++)
                if (hay.AsSpan(i, needle.Length).SequenceEqual(needle)) return i;
            return -1;
        }

        Response Upload(Request r, JsonObject d)
        {
            var file = FilePart(r);
            if (file == null) return Response.Json(400, "{\"status_code\":400,\"message\":\"no file\"}");
            var uploads = d["uploads"] as JsonArray ?? (JsonArray)(d["uploads"] = new JsonArray());
            uploads.Add(new JsonObject { ["name"] = file.Value.name, ["size"] = file.Value.data.Length, ["md5"] = Convert.ToHexString(MD5.HashData(file.Value.data)).ToLowerInvariant() });
            return Ok(new JsonObject { ["status_code"] = 200, ["message_key"] = "upload.complete", ["serial_num"] = (string)d["serial"] });
        }

        static JsonObject StartUpgrade(JsonObject d)
        {
            var versions = (d["uploads"] as JsonArray ?? new JsonArray())
                .Select(u => Regex.Match((string)u["name"], @"-v(\d+)\.(\d+)\.(\d+)"))
                .Where(mm => mm.Success)
                .Select(mm => new Version(int.Parse(mm.Groups[1].Value), int.Parse(mm.Groups[2].Value), int.Parse(mm.Groups[3].Value)))
                .ToList();
            if (versions.Count == 0 && (d["uploads"] as JsonArray ?? new JsonArray()).Any(u => ((string)u["name"]).EndsWith(".rb")))
            {
                // Only a pre-upgrade script was uploaded: it runs at once.
                d["upgrade"] = new JsonObject { ["state"] = "done" };
                d["uploads"] = new JsonArray();
                return new JsonObject { ["status_code"] = 200, ["message_key"] = "upgrade.script_done", ["serial_num"] = (string)d["serial"] };
            }
            if (versions.Count == 0)
            {
                d["upgrade"] = new JsonObject { ["state"] = "failed" };
                return new JsonObject { ["status_code"] = 500, ["message_key"] = "upgrade.no_package" };
            }
            d["upgrade"] = new JsonObject { ["state"] = "running", ["started"] = Store.Now, ["version"] = versions.Max().ToString() };
            return new JsonObject { ["status_code"] = 100, ["message_key"] = "upgrade.started", ["serial_num"] = (string)d["serial"] };
        }

        static JsonObject UpgradeStatus(JsonObject d)
        {
            var u = d["upgrade"] as JsonObject;
            var state = (string)u?["state"];
            if (state == "running" && Store.Now - (long)u["started"] >= 2)
            {
                var prefix = Regex.Match((string)d["software"] ?? "", @"^[A-Za-z]*").Value;
                d["software"] = prefix + (string)u["version"];
                d["uploads"] = new JsonArray();
                u["state"] = state = "done";
            }
            int code = state switch { "done" => 200, "failed" => 500, "running" => 100, _ => 0 };
            return new JsonObject { ["status_code"] = code, ["reason_code"] = 0, ["message_key"] = "upgrade." + (state ?? "idle"), ["timestamp"] = Store.Now, ["serial_num"] = (string)d["serial"] };
        }

        /// <summary>
        /// The report in the form of the Envoy's release, each device once. Every release names the
        /// selected profile (tpm_profile, which a combined Envoy's reset restores). Before 4.4 the
        /// microinverters come grouped by profile status (before 3.11 as bare serials) with the
        /// status names, the profile's parameters and meter_info; from 4.4 agf_reports holds the
        /// parameters. The device lists come from 4.1 (microinverters) and 4.3 (AC batteries,
        /// relays), the meters from 3.15; the production meter is the Envoy's integrated one (imeter).
        /// </summary>
        JsonObject Report(JsonObject d)
        {
            var now = Store.Now * 1000.0;
            var v = SoftwareVersion(d);
            bool meter = (bool?)d["imeter"] == true;
            // No device is set to the profile yet (2 would be set, 3 factory, 6 alt_vf).
            const int status = 0;
            JsonNode Device(JsonNode x, string recordType) => new JsonObject
            {
                ["serial"] = (string)x["sn"], ["lr_date"] = now, ["lr_watts"] = recordType == "pcu" ? 240 : 0, ["part_number"] = (string)x["part_num"],
                ["profile_status"] = status, ["device_record_type"] = recordType, ["relay"] = "closed", ["has_lr_data"] = true
            };
            JsonArray Devices(int type, string recordType) => new JsonArray(Prov(d).Where(x => (int)x["dev_type"] == type).Select(x => Device(x, recordType)).ToArray());
            var report = new JsonObject
            {
                // No report_date: the app puts its own (ticks) in front of what the page gives.
                ["serial"] = (string)d["serial"], ["sw_version"] = (string)d["software"], ["envoy_type"] = (string)d["part_number"],
                ["connection_type"] = "ethernet", ["last_report_date"] = now,
                ["tpm_profile"] = new JsonObject { ["profile_id"] = "1", ["translated_name"] = "IEEE 1547 default", ["translated_spec_name"] = "IEEE 1547", ["is_default"] = 1 }
            };
            if (v < new Version(4, 4))
            {
                var micros = v < new Version(3, 11)
                    ? new JsonArray(Prov(d).Where(x => (int)x["dev_type"] == 1).Select(x => (JsonNode)(string)x["sn"]).ToArray())
                    : Devices(1, "pcu");
                report["tpm_status_groups"] = micros.Count == 0 ? new JsonObject() : new JsonObject { [status.ToString()] = micros };
                report["tpm_status_names"] = new JsonObject { [status.ToString()] = "not set" };
                report["tpm_parameters"] = new JsonArray(new JsonObject { ["translated_name"] = "Over voltage 1", ["translated_value"] = "264.0 V" });
                report["meter_info"] = new JsonObject { ["has_meter"] = meter, ["meter_enabled"] = meter, ["metering_status"] = "normal", ["lifetime_energy"] = "0 Wh" };
            }
            else
            {
                report["tpm_parameters"] = new JsonArray();
                report["agf_reports"] = new JsonObject
                {
                    ["profile_id"] = "1", ["profile_name"] = "IEEE 1547 default",
                    ["profile_data"] = new JsonObject { ["groups"] = new JsonObject { ["vrt"] = new JsonObject { ["label"] = "Voltage ride-through", ["parameters"] = new JsonObject
                    {
                        ["ov1"] = new JsonObject { ["parameter_type"] = "agf", ["label"] = "Over voltage 1", ["display_value"] = "264.0", ["units"] = "V" }
                    } } } }
                };
            }
            if (v >= new Version(4, 1))
                report["microinverters"] = Devices(1, "pcu");
            if (v >= new Version(4, 3))
            {
                report["ac_batteries"] = Devices(11, "acb");
                report["nsrs"] = Devices(12, "nsr");
            }
            if (v >= new Version(3, 15))
                report["meters"] = !meter ? new JsonObject() : new JsonObject { ["production"] = new JsonObject
                {
                    ["eid"] = (string)d["serial"] + "01", ["state"] = "enabled", ["metering_status"] = "normal", ["phase_mode"] = "single",
                    ["phase_count"] = "1", ["status_flags"] = new JsonArray(), ["lifetime_energy"] = "0 Wh"
                } };
            return report;
        }

        Response HomePage(JsonObject d)
        {
            var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            Sessions(d).Add(session);
            var report = Report(d).ToJsonString(Store.Compact);
            var html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Envoy " + d["serial"] + "</title>\n<script>\n"
                + "var EnvoyBackboneApp = {\n"
                + "  envoyUIReady: function () { return true; },\n"
                + "  getAjaxErrors: function () { return JSON.stringify([]); },\n"
                + "  getAjaxTimeouts: function () { return JSON.stringify([]); },\n"
                + "  getErrorCounts: function () { return JSON.stringify({errors: 0, timeouts: 0}); },\n"
                + "  report: {\n    data: " + report + ",\n"
                + "    gotAllResponses: function () { return true; },\n"
                + "    generateReport: function () { return JSON.stringify(this.data); },\n"
                + "    previewReport: function () { return JSON.stringify(this.data); }\n  }\n};\n</script></head>\n"
                + "<body><h1>Envoy " + d["serial"] + "</h1><p>Software " + d["software"] + ", " + Prov(d).Count + " devices provisioned.</p>\n"
                + "<p><a href=\"/installer/setup/home/showprofile\">Grid profile</a> <a href=\"/installer/help/connect\">Help</a></p></body></html>\n";
            var resp = Response.Text(200, html, "text/html; charset=utf-8");
            resp.Headers.Add(new("Set-Cookie", "sessionId=" + session + "; Path=/"));
            return resp;
        }
    }
}
