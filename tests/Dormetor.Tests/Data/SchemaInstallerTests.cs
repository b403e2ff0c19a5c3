/*
 * Checks SchemaInstaller.Install by handing it a DispatchProxy that stands in for IDbConnection
 * and logs every call, including calls on the commands it creates. The log must show one command
 * carrying the whole of Schema.sql, one execution and disposal of that command, and nothing else,
 * so no Open or Close on the connection.
 */
using System.Data;
using System.Reflection;
using Dormetor.Data;
using Xunit;

namespace Dormetor.Tests.Data;

public class SchemaInstallerTests
{
    [Fact]
    public void Install_RunsTheWholeEmbeddedScriptAsOneCommand_AndLeavesTheConnectionOpen()
    {
        var connection = DispatchProxy.Create<IDbConnection, CallRecorder>();
        var calls = ((CallRecorder)(object)connection).Calls;

        SchemaInstaller.Install(connection);

        var script = File.ReadAllText(Path.Combine(RepoRoot(), "003_DormetorData", "src", "Schema.sql"));
        Assert.Equal(new[] { "CreateCommand", "set_CommandText " + script, "ExecuteNonQuery", "Dispose" }, calls);
    }

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder until the solution file appears; if it never does,
        // Parent becomes null at the root and the next check throws.
        while (!File.Exists(Path.Combine(dir.FullName, "Dormetor.sln")))
            dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>Stands for a connection and its commands; records every call made on them.</summary>
    public class CallRecorder : DispatchProxy
    {
        public List<string> Calls { get; set; } = new();

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // A call with one argument, such as the CommandText setter, is logged with that
            // argument so the script text can be compared.
            Calls.Add(args is { Length: 1 } ? method!.Name + " " + args[0] : method!.Name);
            if (method.Name == "CreateCommand")
            {
                // Commands are proxies too and share this list, so their calls land in the same
                // ordered log as the connection's.
                var command = Create<IDbCommand, CallRecorder>();
                ((CallRecorder)(object)command).Calls = Calls;
                return command;
            }
            // Value-typed results get their default, such as 0 from ExecuteNonQuery; void and
            // reference results get null.
            return method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
