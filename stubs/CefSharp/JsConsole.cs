// Stand-in for the CefSharp embedded browser (a renderer, not rebuilt). There is no page and no
// JavaScript engine: this page console plays the page's part from standard input instead. It
// keeps the objects registered with RegisterJsObject under their names (process-wide), reads
// lines "name.method(arg, ...)" with JSON arguments, calls the matching public method on a new
// background thread, and prints "=> <result>". It also writes the "js: <script>" lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp
{
    internal static class JsConsole
    {
        private static readonly ConcurrentDictionary<string, object> registry =
            new ConcurrentDictionary<string, object>(StringComparer.Ordinal);
        private static readonly object writeLock = new object();
        private static readonly object registerSignal = new object();
        private static int started;

        /// <summary>
        /// How long a call waits for its object's name to be registered. Objects are registered
        /// while their window is built, which may still be under way when piped input is read
        /// (in a real browser the page only runs after that); an unknown name is reported once
        /// this has passed.
        /// </summary>
        private static readonly TimeSpan registrationWait = TimeSpan.FromSeconds(10);

        /// <summary>Keeps the object under its name; a later registration of the name replaces it.</summary>
        internal static void Register(string name, object objectToBind)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            registry[name] = objectToBind;
            lock (registerSignal) Monitor.PulseAll(registerSignal);
        }

        /// <summary>The object registered under the name, waiting for it a while if need be.</summary>
        private static object Lookup(string name)
        {
            object target;
            var deadline = DateTime.UtcNow + registrationWait;
            lock (registerSignal)
            {
                while (!registry.TryGetValue(name, out target) || target == null)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return null;
                    Monitor.Wait(registerSignal, left);
                }
            }
            return target;
        }

        /// <summary>Starts the single reader thread, the first time only.</summary>
        internal static void EnsureStarted()
        {
            if (Interlocked.Exchange(ref started, 1) != 0) return;
            var reader = new Thread(ReadLoop)
            {
                IsBackground = true,
                Name = "CefSharp stand-in page console",
            };
            reader.Start();
        }

        private static TextWriter utf8Stdout;

        /// <summary>Writes one line to standard output and flushes it.</summary>
        internal static void WriteLine(string line)
        {
            lock (writeLock)
            {
                TextWriter output = Output();
                output.WriteLine(line);
                output.Flush();
            }
        }

        /// <summary>
        /// Console.Out when it can encode any text; otherwise (Mono under LANG=C writes ASCII,
        /// which turns Chinese into '?') a UTF-8 writer on standard output.
        /// </summary>
        private static TextWriter Output()
        {
            TextWriter console = Console.Out;
            int codePage;
            try
            {
                codePage = console.Encoding?.CodePage ?? 65001;
            }
            catch (Exception)
            {
                codePage = 65001;
            }
            if (codePage == 65001 || codePage == 1200 || codePage == 1201 || codePage == 12000 || codePage == 12001)
                return console;
            console.Flush();
            return utf8Stdout ?? (utf8Stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)));
        }

        /// <summary>The text on one line: each line break becomes a space.</summary>
        internal static string OneLine(string text)
        {
            if (text == null) return "";
            return text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        }

        private static void ReadLoop()
        {
            try
            {
                using (var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)))
                {
                    string line;
                    while ((line = input.ReadLine()) != null)
                    {
                        try
                        {
                            HandleLine(line);
                        }
                        catch (Exception e)
                        {
                            WriteLine("=> error: " + e.Message);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Standard input cannot be read (closed or absent): the page stays silent and
                // the program goes on.
            }
        }

        private static void HandleLine(string line)
        {
            string text = line.Trim();
            if (text.Length == 0) return;
            if (text.EndsWith(";")) text = text.Substring(0, text.Length - 1).TrimEnd();

            int open = text.IndexOf('(');
            int dot = open > 0 ? text.LastIndexOf('.', open - 1) : -1;
            if (open < 0 || dot <= 0 || !text.EndsWith(")"))
            {
                WriteLine("=> error: expected name.method(arg, ...), got: " + text);
                return;
            }
            string name = text.Substring(0, dot).Trim();
            string methodName = text.Substring(dot + 1, open - dot - 1).Trim();
            string argText = text.Substring(open + 1, text.Length - open - 2);

            JArray args;
            try
            {
                args = ParseArguments(argText);
            }
            catch (Exception e)
            {
                WriteLine("=> error: bad arguments: " + e.Message);
                return;
            }

            object target = Lookup(name);
            if (target == null)
            {
                WriteLine("=> error: no object is registered as '" + name + "'");
                return;
            }

            // An exact name is tried before one that differs in the first letter's case.
            var candidates = target.GetType()
                .GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => !m.IsSpecialName && !m.ContainsGenericParameters
                            && m.DeclaringType != typeof(object)
                            && NameMatches(m.Name, methodName)
                            && m.GetParameters().Length == args.Count)
                .OrderBy(m => m.Name == methodName ? 0 : 1)
                .ToList();
            if (candidates.Count == 0)
            {
                WriteLine("=> error: '" + name + "' has no method '" + methodName + "' taking "
                          + args.Count + " argument(s)");
                return;
            }

            MethodInfo method = null;
            object[] values = null;
            string conversionError = null;
            foreach (var candidate in candidates)
            {
                try
                {
                    values = ConvertArguments(args, candidate.GetParameters());
                    method = candidate;
                    break;
                }
                catch (Exception e)
                {
                    conversionError = e.Message;
                }
            }
            if (method == null)
            {
                WriteLine("=> error: arguments do not fit " + name + "." + methodName + ": " + conversionError);
                return;
            }

            // As the real binding does, the call runs on its own thread, not the UI thread.
            var call = new Thread(() => Invoke(target, method, values))
            {
                IsBackground = true,
                Name = "CefSharp stand-in call " + name + "." + method.Name,
            };
            call.Start();
        }

        private static void Invoke(object target, MethodInfo method, object[] values)
        {
            string line;
            try
            {
                object result = method.Invoke(target, values);
                line = "=> " + FormatResult(method.ReturnType, result);
            }
            catch (TargetInvocationException e)
            {
                line = "=> error: " + (e.InnerException ?? e).Message;
            }
            catch (Exception e)
            {
                line = "=> error: " + e.Message;
            }
            WriteLine(line);
        }

        private static string FormatResult(Type returnType, object result)
        {
            if (returnType == typeof(void)) return "undefined";
            if (result is string s) return s;
            return JsonConvert.SerializeObject(result);
        }

        /// <summary>C# name and script name are equal but for the first letter's case.</summary>
        private static bool NameMatches(string csharpName, string scriptName)
        {
            return csharpName.Length == scriptName.Length && csharpName.Length > 0
                   && char.ToLowerInvariant(csharpName[0]) == char.ToLowerInvariant(scriptName[0])
                   && string.CompareOrdinal(csharpName, 1, scriptName, 1, csharpName.Length - 1) == 0;
        }

        /// <summary>The arguments, JSON values separated by commas (possibly none).</summary>
        private static JArray ParseArguments(string argText)
        {
            if (argText.Trim().Length == 0) return new JArray();
            using (var reader = new JsonTextReader(new StringReader("[" + argText + "]")))
            {
                reader.DateParseHandling = DateParseHandling.None;
                var array = JArray.Load(reader);
                if (reader.Read())
                    throw new JsonReaderException("unexpected text after the arguments");
                return array;
            }
        }

        private static object[] ConvertArguments(JArray args, ParameterInfo[] parameters)
        {
            var values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                try
                {
                    values[i] = ConvertArgument(args[i], parameters[i].ParameterType);
                }
                catch (Exception e)
                {
                    throw new ArgumentException("argument " + (i + 1) + " (" + args[i].ToString(Formatting.None)
                                                + ") is not a " + parameters[i].ParameterType.Name + ": " + e.Message);
                }
            }
            return values;
        }

        private static object ConvertArgument(JToken token, Type type)
        {
            if (token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                if (!type.IsValueType || Nullable.GetUnderlyingType(type) != null) return null;
                throw new ArgumentException("null is not allowed");
            }
            if (type == typeof(object))
                return token is JValue value ? value.Value : token;
            if (type == typeof(string))
                return token.Type == JTokenType.String ? (string)token : token.ToString(Formatting.None);
            return token.ToObject(type);
        }
    }
}
