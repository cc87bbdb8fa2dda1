// The host's part, and no more: creates the class named on the command line (by its name or its ProgId)
// and calls the named public method with the arguments given, as the host program does; an argument @path
// passes that file's text. A message box shown under Xvfb has no one to press OK: a timer prints it and
// closes it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Beans;
using Evralia.FSE;

namespace Example
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            var tipo = typeof(Consensi).Assembly.GetTypes()
                .First(t => t.Name == args[0] || t.GetCustomAttribute<ProgIdAttribute>()?.Value == args[0]);
            var metodo = tipo.GetMethod(args[1]);
            var valori = args.Skip(2).Select(a => a.StartsWith("@") ? File.ReadAllText(a.Substring(1)) : a).ToArray();
            // GetVaccineExt takes the host's vaccination bean: its id is given.
            var argomenti = metodo.GetParameters()
                .Select((p, i) => p.ParameterType == typeof(Vaccino) ? new Vaccino { Id = valori[i] } : (object)valori[i])
                .ToArray();

            var timer = new Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    var testo = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box);
                    Console.WriteLine($"[message box \"{box.Text}\"] {testo}");
                    box.Close();
                }
            };
            timer.Start();
            try
            {
                Console.WriteLine(metodo.Invoke(Activator.CreateInstance(tipo), argomenti));
                return 0;
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("Error: " + ex.InnerException);
                return 1;
            }
        }
    }
}
