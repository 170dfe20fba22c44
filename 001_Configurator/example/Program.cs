/*
 * Dials a meter on the modem line and phone number given as the two arguments, then drives the
 * configurator API in order: detect the model, attach, list and read the tags, write one setting,
 * query device information, then save tag values to an XML file and read them back. Every call
 * that talks to the meter uses the one open connection, which the finally block closes whatever
 * happens. Afterwards an old-format file beside the program is read offline, with no connection at
 * all.
 */
using System;
using System.IO;
using System.Linq;
using Configurator.API;
using Galsanor.Comms.Connections;
using Galsanor.Meters;

namespace ConfiguratorExample
{
    // Dials a meter through a modem line and runs the configurator's jobs on it, printing what comes back:
    //   mono ConfiguratorExample.exe <modem line> <phone number>
    static class Program
    {
        static void Main(string[] args)
        {
            var api = new ConfiguratorAPI();
            var conn = new TapiModemConnection(3000, args[0], args[1]);
            conn.Open();
            try
            {
                var meter = api.DetectMeter(conn, ConnectionBusType.AutoDetect, BaudRate.NONE, false, null, null);
                Console.WriteLine("detected: " + (meter?.Caption ?? "no meter"));
                // Returning here still runs the finally block and closes the line, but it also
                // skips the offline part after it.
                if (meter == null) return;

                var cd = api.AttachToMeter(meter, conn, false, null, null);
                Console.WriteLine("attached: id={0} serial={1} protected={2}", cd.Id, cd.SerialNumber, cd.IsProtected);

                var groups = api.GetDbTags(cd.meter).ToArray();
                var tags = api.GetDataTagsFromMeter(cd.meter);
                Console.WriteLine("{0} channels, {1} tags, {2} table rows", groups.Length, tags.Length, api.GetTableRowsArray(cd.meter).Count());

                // RefreshTags fills each tag's Value in place, so the printout below shows what
                // was just read from the meter.
                api.RefreshTags(cd.protocol, cd.meter, tags, false, false, null, null);
                foreach (var t in tags) Console.WriteLine("  {0,-6} {1,-10} {2} {3}", t.Channel.Name, t.Address, t.Value, t.EU);

                // First throws if the meter has no tag named ЧР.
                var editable = tags.First(t => t.Name == "ЧР");
                // The same tag is written twice, with 7 and then 99, and each call's returned
                // string is printed between quotes; the refresh after them shows which value the
                // meter actually holds.
                Console.WriteLine("write ЧР=7: '{0}'", api.WriteTag(cd.meter, cd.protocol, editable, "7", null, false, null, null));
                Console.WriteLine("write ЧР=99: '{0}'", api.WriteTag(cd.meter, cd.protocol, editable, "99", null, false, null, null));
                api.RefreshTag(cd.protocol, cd.meter, editable, false, false, null, null);
                Console.WriteLine("ЧР now " + editable.Value);

                Console.WriteLine(api.GetDeviceInfo(cd.meter, cd.protocol, cd.Id, false, null, null));
                Console.WriteLine("version: " + string.Join(" / ", api.GetDeviceVersion(cd.meter, cd.protocol, cd.Id, false, null, null)));
                if (cd.meter is Galsanor6)
                {
                    Console.WriteLine("operating mode: " + string.Join(" / ", api.GetDeviceOperatingMode(cd.meter, cd.protocol, cd.Id, false, null, null)));
                    Console.WriteLine("protection: " + string.Join(" / ", api.GetDeviceProtection(cd.meter, cd.protocol, cd.Id, false, null, null)));
                }

                string file = Path.Combine(Path.GetTempPath(), "configurator-example.xml");
                var all = groups.SelectMany(g => g).ToArray();
                // Container tags are flattened into their member tags, so every saved entry is a
                // single DataTag.
                var saved = all.SelectMany(t => t is DataTag6Container c ? c.tags : new[] { (DataTag) t }).ToArray();
                // Each saved tag takes its value from the live tag with the same channel name and
                // address; First throws if none matches.
                api.SaveFile(cd.meter, saved.Select(t => Convert.ToString(tags.First(x => x.Channel.Name == t.Channel.Name && x.Address == t.Address).Value)).ToArray(),
                    saved.Select(t => t.Oper).ToArray(), saved.Select(t => t.EU).ToArray(), saved, file, "example", cd.SerialNumber, cd.Id);
                Console.WriteLine("saved to {0}: {1}, id/serial {2}", file, api.GetMeterFromFile(file).Caption, api.GetIdAndSerialFromFile(file));
                var (values, _, _) = api.ReadFile(cd.meter, saved, file);
                // Only non-empty strings count as values read back.
                Console.WriteLine("read back {0} values", values.Count(v => v != ""));
            }
            finally
            {
                conn.Close();
            }

            string old = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-old4.txt");
            var oldMeter = api.GetMeterFromFileOld4(old);
            var oldTags = api.GetDataTagsFromMeter(oldMeter);
            var (oldValues, oldOpers) = api.ReadFileOld4(oldMeter, oldTags, old);
            Console.WriteLine("old file: {0}, serial {1}", oldMeter.Caption, api.GetSerialNumberFromFileOld4(old));
            // The three arrays are indexed together; a true entry in oldOpers marks the line with
            // an asterisk.
            for (int i = 0; i < oldTags.Length; i++) Console.WriteLine("  {0}.{1} = {2}{3}", oldTags[i].Channel.Name, oldTags[i].Name, oldValues[i], oldOpers[i] ? " *" : "");
        }
    }
}
