// Plays the part of the SIMPL+ program that hosts the library on a control processor: it
// creates the bridge, prints every callback, and calls the bridge's public methods as typed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Torsaren.N40Plus.Runtime;

namespace N40PlusConsole
{
    public static class Program
    {
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, string> Shown = new Dictionary<string, string>();
        private static readonly string[] RowParameters = { "index", "slot", "kind", "channel", "outputId" };

        public static void Main()
        {
            var bridge = new TorsarenN40PlusBridge();
            foreach (PropertyInfo property in typeof(TorsarenN40PlusBridge).GetProperties())
                if (typeof(Delegate).IsAssignableFrom(property.PropertyType))
                    property.SetValue(bridge, Printer(property.PropertyType, property.Name));
            Console.WriteLine("Type a method and its arguments, e.g. Attach room1; \"\" is an empty text; quit ends.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                if (line.Trim().Length > 0) Run(bridge, line.Trim());
            bridge.Dispose();
        }

        /// <summary>A delegate of the callback's type that prints its name and arguments on one line.</summary>
        private static Delegate Printer(Type type, string name)
        {
            ParameterExpression[] parameters = type.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression values = Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))));
            int rows = parameters.TakeWhile(p => RowParameters.Contains(p.Name)).Count();
            Expression call = Expression.Call(typeof(Program).GetMethod("Print", BindingFlags.NonPublic | BindingFlags.Static), Expression.Constant(name), Expression.Constant(rows), values);
            return Expression.Lambda(type, call, parameters).Compile();
        }

        /// <summary>
        /// State callbacks repeat on every state change; a line is left out only when the same
        /// callback last printed exactly that line for the same row. The row is named by the leading
        /// arguments that number rows (index, slot, kind, channel, outputId); a callback with none
        /// of those has one row. OperationCallback and DataCallback are printed every time.
        /// </summary>
        private static void Print(string name, int rows, object[] values)
        {
            string[] texts = values.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)).ToArray();
            string line = name + "(" + string.Join(", ", texts) + ")";
            string key = name + ":" + string.Join(", ", texts.Take(rows));
            lock (Gate)
            {
                string last;
                if (name != "OperationCallback" && name != "DataCallback" && Shown.TryGetValue(key, out last) && last == line) return;
                Shown[key] = line;
            }
            Show(line);
        }

        private static void Show(string line)
        {
            lock (Gate) Console.WriteLine(line);
        }

        private static void Run(TorsarenN40PlusBridge bridge, string line)
        {
            int space = line.IndexOf(' ');
            string name = space < 0 ? line : line.Substring(0, space), rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            MethodInfo method = typeof(TorsarenN40PlusBridge).GetMethods().FirstOrDefault(m => m.DeclaringType == typeof(TorsarenN40PlusBridge) && !m.IsSpecialName && string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            if (method == null) { Show("error: no method " + name); return; }
            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = new object[parameters.Length];
            try
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    string text = i == parameters.Length - 1 ? Unquote(rest) : Next(ref rest);
                    if (text == null) throw new ArgumentException(method.Name + " takes " + string.Join(", ", parameters.Select(p => p.ParameterType.Name + " " + p.Name)));
                    arguments[i] = Convert.ChangeType(text, parameters[i].ParameterType, CultureInfo.InvariantCulture);
                }
                if (parameters.Length == 0 && rest.Length > 0) throw new ArgumentException(method.Name + " takes no arguments");
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                Show("error: " + ex.Message);
                return;
            }
            try
            {
                object result = method.Invoke(bridge, arguments);
                if (method.ReturnType != typeof(void)) Show(method.Name + " returns " + result);
            }
            catch (TargetInvocationException ex)
            {
                Show("error: " + ex.InnerException.Message);
            }
        }

        /// <summary>The next word of the line, or a double-quoted text; null when the line is used up.</summary>
        private static string Next(ref string rest)
        {
            if (rest.Length == 0) return null;
            int end = rest.StartsWith("\"") ? rest.IndexOf('"', 1) + 1 : rest.IndexOf(' ');
            if (end <= 0) end = rest.Length;
            string word = rest.Substring(0, end);
            rest = rest.Substring(end).Trim();
            return Unquote(word);
        }

        private static string Unquote(string text)
        {
            return text.Length >= 2 && text.StartsWith("\"") && text.EndsWith("\"") ? text.Substring(1, text.Length - 2) : text;
        }
    }
}
