// Stands in for the missing Halfling engine: the script manager (App.Scripts), which runs the game's Python scripts through IronPython.
using System.Reflection;
using System.Runtime.CompilerServices;
using IronPython.Hosting;
using Microsoft.Scripting;
using Microsoft.Scripting.Hosting;
using Halfling.PortableHashing;
using Halfling.Serialization;
using Halfling.Serialization.Generic;

namespace Halfling.Application;

/// <summary>
/// Runs the game's Python scripts (the music rules' conditions and volumes) with one IronPython
/// engine. It remembers the source of each script it compiles, and hashes scripts by that source
/// when registered as a PortableHasher's custom hasher.
/// </summary>
public sealed class ScriptManager : ICustomHasher
{
	readonly Lazy<ScriptEngine> _engine = new(() => Python.CreateEngine(), LazyThreadSafetyMode.ExecutionAndPublication);
	readonly ConditionalWeakTable<CompiledCode, string> _sources = new();

	public ScriptEngine Engine => _engine.Value;

	/// <summary>A fresh set of variables that scripts read and write.</summary>
	public ScriptScope CreateScope() => Engine.CreateScope();

	/// <summary>Compiles the code as the given kind; a syntax error throws here.</summary>
	public CompiledCode CreateScriptFromString(string code, SourceCodeKind kind)
	{
		if (code == null)
			throw new ArgumentNullException(nameof(code));
		var compiled = Engine.CreateScriptSourceFromString(code, kind).Compile();
		_sources.Add(compiled, code);
		return compiled;
	}

	/// <summary>Compiles the code as an expression if it is one, else as statements.</summary>
	public CompiledCode Compile(string code)
	{
		try
		{
			return CreateScriptFromString(code, SourceCodeKind.Expression);
		}
		catch (SyntaxErrorException)
		{
			return CreateScriptFromString(code, SourceCodeKind.Statements);
		}
	}

	/// <summary>The source a script was compiled from by this manager, or null.</summary>
	public string? GetSource(CompiledCode script) => _sources.TryGetValue(script, out var source) ? source : null;

	bool ICustomHasher.CanHash(Type type) => typeof(CompiledCode).IsAssignableFrom(type);

	int ICustomHasher.GetPortableHash(PortableHasher? hasher, object obj, Type? type, MemberInfo? member)
	{
		string? source = GetSource((CompiledCode)obj);
		return (hasher ?? new PortableHasher()).GetPortableHash(source);
	}
}

/// <summary>
/// Reads a script member (CompiledCode) from its source text in data, and writes it back as that
/// text: an expression if it parses as one (e.g. "battle and not paused"), statements otherwise.
/// </summary>
[DefaultSerializer]
public sealed class CompiledCodeSerializer : IGenericSerializer, IGenericDeserializer
{
	public bool CanRead(Type type) => type == typeof(CompiledCode);

	public object? Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
		=> App.Scripts.Compile(reader.Read<string>());

	public bool CanWrite(Type type) => typeof(CompiledCode).IsAssignableFrom(type);

	public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
	{
		var source = App.Scripts.GetSource((CompiledCode)obj)
			?? throw new InvalidOperationException("The script was not compiled by App.Scripts, so its source is unknown.");
		writer.Write(source, typeof(string));
	}
}
