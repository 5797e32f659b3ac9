using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cli.Tests
{
    /// <summary>The tool-call argument rules: key=value scalars, --json merging and option errors.</summary>
    public sealed class CliArgumentTests : CliProcess
    {
        /// <summary>Program.ParseToolArguments, the parser every tool call goes through.</summary>
        private static JObject Parse(params string[] args)
        {
            var program = Type.GetType("talrario.Program, selrizo-cli");
            var method = program.GetMethod("ParseToolArguments", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                object parsed = method.Invoke(null, new object[] { args, 0 });
                return (JObject)parsed.GetType().GetProperty("Arguments").GetValue(parsed);
            }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        [Fact]
        public void KeyValueScalars_AreCoercedInOrder()
        {
            var a = Parse("n=007", "f=1e3", "b=TRUE", "z=null", "blank=  ", "eq=a=b=c", "arr=[1,2]", "obj={\"k\":1}", "text= padded ");
            Assert.Equal(JTokenType.Integer, a["n"].Type);
            Assert.Equal(7L, (long)a["n"]);
            Assert.Equal(1000.0, (double)a["f"]);
            Assert.True((bool)a["b"]);
            Assert.Equal(JTokenType.Null, a["z"].Type);
            Assert.Equal("", (string)a["blank"]);
            Assert.Equal("a=b=c", (string)a["eq"]);
            Assert.Equal(2, ((JArray)a["arr"]).Count);
            Assert.Equal(1, (int)a["obj"]["k"]);
            Assert.Equal(" padded ", (string)a["text"]);
            Assert.ThrowsAny<Exception>(() => Parse("bad={oops}"));
        }

        [Fact]
        public void JsonOptions_MergeShallowlyAndLaterValuesWin()
        {
            string file = Write("args.json", "{\"fromFile\":true,\"a\":3}");
            var a = Parse("--json", "{\"a\":1,\"o\":{\"x\":1}}", "a=2", "--args-json", "{\"o\":{\"y\":2}}", "--json-file", file);
            Assert.Equal(3, (int)a["a"]);
            Assert.Null(a["o"]["x"]);
            Assert.Equal(2, (int)a["o"]["y"]);
            Assert.True((bool)a["fromFile"]);
            Assert.Equal("form.yaml", (string)Parse("form.yaml")["yamlPath"]);
            Assert.Throws<InvalidOperationException>(() => Parse("a.yaml", "b.yaml"));
        }

        [Fact]
        public void OptionErrors_FailBeforeTheServiceWithRequestFailed()
        {
            foreach (var (args, message) in new[]
            {
                (new[] { "--cli", "tool", "--timeout", "0" }, "--timeout must be a positive integer."),
                (new[] { "--cli", "tool", "--mcp-port", "x" }, "--port must be a positive integer."),
                (new[] { "--cli", "tool", "--json", "[1]" }, "--json must be a JSON object."),
                (new[] { "--cli", "tool", "=value" }, "Expected key=value or option, got: =value"),
                (new[] { "--cli", "tool", "--out" }, "--out requires a value."),
                (new[] { "--list-tools", "--bogus" }, "Unknown option: --bogus"),
            })
            {
                var run = Run(args);
                Assert.Equal(1, run.Code);
                Assert.Equal("REQUEST_FAILED", (string)Json(run)["errorCode"]);
                Assert.Equal(message, (string)Json(run)["message"]);
            }
            var toFile = Run("tool", "--out", "failure.json", "--timeout", "-1");
            Assert.Equal(1, toFile.Code);
            Assert.Equal("REQUEST_FAILED", (string)JObject.Parse(File.ReadAllText(Path.Combine(Dir, "failure.json")))["errorCode"]);
        }
    }
}
