// Stand-in: the method providers of the simulated machine's WMI classes. The BIOS classes reach the machine's
// firmware (A3 SMI and DACI tables) through the firmware library that the native stand-ins share.
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Torritix.Stubs;

namespace System.Management
{
    internal static class Providers
    {
        [DllImport("torritixfw")]
        private static extern int fw_smi(uint[] regs, byte[] buffer, uint length);

        [DllImport("torritixfw")]
        private static extern int fw_daci(byte[] request, uint requestLength, byte[] response, uint responseCapacity, out uint responseLength, string? password);

        private static readonly Dictionary<string, object> States = [];

        public static ManagementBaseObject Invoke(ManagementObject instance, string method, ManagementBaseObject inParams)
        {
            var outParams = new ManagementBaseObject();
            lock (States)
            {
                if (States.GetValueOrDefault("machine") as string != Machine.Directory)
                {
                    States.Clear();
                    States["machine"] = Machine.Directory;
                }
                switch (instance.ClassName, method)
                {
                    case ("LegacyDiags", "CallSmi"):
                        var regs = (uint[])((uint[])inParams["Registers"]).Clone();
                        var buffer = (byte[])((byte[])inParams["Buffer"]).Clone();
                        fw_smi(regs, buffer, (uint)buffer.Length);
                        outParams["Registers"] = regs;
                        outParams["Buffer"] = buffer;
                        break;
                    case ("DaciInterface", "ExecuteDaci"):
                        var request = (byte[])inParams["Buffer"];
                        var response = new byte[4096];
                        var status = fw_daci(request, (uint)request.Length, response, (uint)response.Length, out var length, null);
                        outParams["Buffer"] = response[..(int)length];
                        outParams["Status"] = (uint)status;
                        break;
                    case ("OpaqueAccess", "VarCmd"):
                        outParams["Var"] = EcMmio((byte[])inParams["Var"]);
                        break;
                    case ("DDVWmiMethodFunction", "ReadEcRam"):
                        var ram = EcRam();
                        var (offset, count) = ((ushort)inParams["Offset"], (byte)inParams["Length"]);
                        outParams["Status"] = offset + count <= ram.Length ? 0u : 1u;
                        outParams["Data"] = offset + count <= ram.Length ? ram[offset..(offset + count)] : Array.Empty<byte>();
                        break;
                    case ("BIOSAttributeInterface", "SetAttribute"):
                        outParams["Status"] = SetAttribute(instance.NamespacePath, (string)inParams["AttributeName"], (string)inParams["AttributeValue"]);
                        break;
                    case ("BIQLOG", _):
                        BiqLog(method, inParams, outParams);
                        break;
                    default:
                        throw new ManagementException($"Invalid method {instance.ClassName}.{method}");
                }
            }
            return outParams;
        }

        /// <summary>
        /// The EC's answer to an MMIO request (header: command class, status, length; then the sub-commands), from
        /// ecmmio.txt lines "class sub-commands => status data" (hex bytes). The answer echoes the sub-commands, adds
        /// the data and the SHA-256 digest of all before it. A request the file does not list gets status 0x02.
        /// Identical requests in a row walk through the lines listed for them.
        /// </summary>
        private static byte[] EcMmio(byte[] request)
        {
            var subCmds = request[4..(4 + BitConverter.ToUInt16(request, 2))];
            var key = Convert.ToHexString([request[0], .. subCmds]);
            var answers = Machine.Lines("ecmmio.txt").Select(l => l.Split("=>"))
                .Where(p => Convert.ToHexString(Convert.FromHexString(p[0].Replace(" ", ""))) == key)
                .Select(p => Convert.FromHexString(p[1].Replace(" ", ""))).ToList();
            var step = States.GetValueOrDefault("ecmmio") is (string last, int index) && last == key ? index + 1 : 0;
            States["ecmmio"] = (key, step);
            var answer = answers.Count > 0 ? answers[step % answers.Count] : [0x02];
            byte[] head = [request[0], answer[0], .. BitConverter.GetBytes((ushort)(answer.Length - 1)), .. subCmds, .. answer[1..]];
            var response = head.Concat(SHA256.HashData(head)).ToArray();
            Machine.Trace("EC MMIO", Convert.ToHexString(request), Convert.ToHexString(response));
            return response;
        }

        /// <summary>The EC RAM (256 bytes) from ecram.txt lines "offset: bytes" (hex).</summary>
        private static byte[] EcRam()
        {
            if (States.GetValueOrDefault("ecram") is not byte[] ram)
            {
                ram = new byte[256];
                foreach (var parts in Machine.Lines("ecram.txt").Select(l => l.Split(':')))
                {
                    Convert.FromHexString(parts[1].Replace(" ", "")).CopyTo(ram, Convert.ToInt32(parts[0], 16));
                }
                States["ecram"] = ram;
            }
            return ram;
        }

        /// <summary>Sets an attribute's current value: status 0, else 1 for a read-only attribute, 2 for an unknown one.</summary>
        private static uint SetAttribute(string namespacePath, string name, string value)
        {
            foreach (var className in new[] { "EnumerationAttribute", "IntegerAttribute", "StringAttribute" })
            {
                var attribute = WmiRepository.GetInstances(namespacePath, className)
                    .FirstOrDefault(a => string.Equals(a.Properties.GetValueOrDefault("AttributeName") as string, name, StringComparison.OrdinalIgnoreCase));
                if (attribute != null)
                {
                    if (attribute.Properties.GetValueOrDefault("ReadOnly") is true)
                    {
                        return 1;
                    }
                    attribute["CurrentValue"] = WmiValue.ConvertTo(attribute.Properties.GetValueOrDefault("CurrentValue"), value)!;
                    return 0;
                }
            }
            return 2;
        }

        /// <summary>
        /// The BIOS IQ log from biqlog.txt: "policy bytes" (hex), "info json", "alert json"; "info!" or "alert!"
        /// gives a record the BIOS cannot read (status 1). Status 2 answers an index out of range.
        /// </summary>
        private static void BiqLog(string method, ManagementBaseObject inParams, ManagementBaseObject outParams)
        {
            if (States.GetValueOrDefault("biqlog") is not Dictionary<string, List<string>> log)
            {
                log = Machine.Lines("biqlog.txt").Select(l => l.Split(' ', 2)).GroupBy(p => p[0].TrimEnd('!'))
                    .ToDictionary(g => g.Key, g => g.Select(p => p[0].EndsWith('!') ? "!" : p[1]).ToList());
                States["biqlog"] = log;
            }
            var kind = method.Contains("Info") ? "info" : "alert";
            var records = log.TryGetValue(kind, out var list) ? list : log[kind] = [];
            outParams["Status"] = 0;
            switch (method)
            {
                case "GetInfoInstanceCount" or "GetAlertInstanceCount":
                    outParams["InstanceCount"] = (uint)records.Count;
                    break;
                case "GetInfoInstanceData" or "GetAlertInstanceData":
                    var index = Convert.ToInt32(inParams["RecordIndex"]);
                    var record = index < records.Count ? records[index] : null;
                    outParams["Status"] = record == null ? 2 : record == "!" ? 1 : 0;
                    outParams["RecordData"] = Encoding.ASCII.GetBytes(record ?? "");
                    outParams["RecordDataSize"] = (uint)(record?.Length ?? 0);
                    break;
                case "DeleteAllInfoInstances" or "DeleteAllAlertInstances":
                    records.Clear();
                    break;
                case "GetBiosIqPolicy":
                    var policy = Convert.FromHexString(log.GetValueOrDefault("policy")?.FirstOrDefault()?.Replace(" ", "") ?? "");
                    outParams["PolicySize"] = (uint)policy.Length;
                    outParams["BiosIqPolicy"] = policy;
                    break;
                case "SetBiosIqPolicy":
                    log["policy"] = [Convert.ToHexString(((byte[])inParams["BiosIqPolicy"])[..(int)(uint)inParams["PolicySize"]])];
                    break;
                default:
                    throw new ManagementException($"Invalid method BIQLOG.{method}");
            }
        }
    }
}
