// Plays the host application's part, which can't be had here: it gets a wrapper from
// QBNativeBridgeMain.GetWrapperObject(className) and calls its methods by name with script values,
// one JSON array ["method", arg, ...] a line of standard input, printing each result.
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using QBNativeBridge;

namespace HostExample
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            object wrapper = new QBNativeBridgeMain().GetWrapperObject(args[0]);
            Console.WriteLine(wrapper == null ? "null" : wrapper.GetType().FullName);
            string line;
            while (wrapper != null && (line = Console.ReadLine()) != null)
            {
                JArray call = JArray.Parse(line);
                MethodInfo method = wrapper.GetType().GetMethods()
                    .First(m => m.Name == (string)call[0] && m.GetParameters().Length >= call.Count - 1);
                ParameterInfo[] parameters = method.GetParameters();
                object[] values = parameters.Select(p => p.Position + 1 < call.Count
                    ? call[p.Position + 1].ToObject(p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType)
                    : p.DefaultValue).ToArray();
                object result = method.Invoke(wrapper, values);
                var shown = (method.ReturnType == typeof(void) ? new object[0] : new[] { result })
                    .Concat(parameters.Where(p => p.ParameterType.IsByRef).Select(p => values[p.Position]));
                Console.WriteLine(string.Join(" ", shown));
            }
        }
    }
}
