/*
 * Drives the Lua host through content loaded from in-memory files. A hook that errors or never
 * returns is stopped and faults the host, unless a containment scope is open. In that case the
 * caller gets an InterpreterException and the host stays healthy. The tests also check that
 * globals written while loading cannot be changed inside a scope, and that require shares one run
 * of a lib module between files.
 */
using System.Collections.Generic;
using GameCommons.Lua;
using MoonSharp.Interpreter;
using Xunit;

// The Lua host as the game loads content: RulesContent.LoadUncached over a ContentSource.
public class LuaHostTests
{
	/// <summary>
	/// Arguments come in path, text pairs. Each call builds its own uncached content, so no host is
	/// shared between tests.
	/// </summary>
	static RulesContent Load(CollectingLuaLog log, params string[] pathsAndTexts)
	{
		var files = new Dictionary<string, string>();
		for (int i = 0; i < pathsAndTexts.Length; i += 2) files[pathsAndTexts[i]] = pathsAndTexts[i + 1];
		return RulesContent.LoadUncached(ContentSource.FromFiles("test", files, null), log);
	}

	/// <summary>
	/// ok returns 1, spin never returns and boom raises a Lua error; the file name hooks.lua gives
	/// the key HOOKS.
	/// </summary>
	const string HOOKS = "return { ok = function() return 1 end, spin = function() while true do end end, boom = function() error('boom') end }";

	[Fact]
	public void RunawayHookIsStoppedFaultsTheHostAndForRebuildsTheCatalog()
	{
		var log = new CollectingLuaLog();
		var content = Load(log, "abilities/hooks.lua", HOOKS);
		var hooks = content.Get(RulesContent.ABILITY, "HOOKS");
		Assert.Equal(1, hooks.Call("ok").Number);

		// The runaway call is stopped and gives nil rather than throwing.
		Assert.True(hooks.Call("spin").IsNil());
		Assert.True(content.Lua.Health.Faulted);
		Assert.Contains("HOOKS.spin", content.Lua.Health.Fault);
		Assert.Contains(log.Messages, m => m.Contains("stopped after"));
		// A stopped host runs nothing more.
		Assert.True(hooks.Call("ok").IsNil());

		// The shared catalog of a source is rebuilt once its host has faulted, and kept while healthy.
		var source = ContentSource.FromFiles("test", new Dictionary<string, string> { { "abilities/hooks_for.lua", HOOKS } }, null);
		var first = RulesContent.For(source);
		Assert.Same(first, RulesContent.For(source));
		// hooks_for.lua gives the key HOOKSFOR, without the underscore.
		first.Get(RulesContent.ABILITY, "HOOKSFOR").Call("spin");
		var fresh = RulesContent.For(source);
		Assert.NotSame(first, fresh);
		Assert.False(fresh.Lua.Health.Faulted);
		Assert.Equal(1, fresh.Get(RulesContent.ABILITY, "HOOKSFOR").Call("ok").Number);
	}

	[Theory]
	[InlineData("boom")]
	[InlineData("spin")]
	public void ErrorInsideContainmentThrowsToTheCallerAndLeavesTheHostHealthy(string hook)
	{
		var log = new CollectingLuaLog();
		var content = Load(log, "abilities/hooks.lua", HOOKS);
		var hooks = content.Get(RulesContent.ABILITY, "HOOKS");
		// Inside the scope neither a Lua error nor a runaway loop faults the host or writes to the
		// log; both reach the caller as exceptions.
		using (LuaHost.ContainFor(new GameSettings { Content = content }))
			Assert.ThrowsAny<InterpreterException>(() => hooks.Call(hook));
		Assert.False(content.Lua.Health.Faulted);
		Assert.Empty(log.Messages);
		Assert.Equal(1, hooks.Call("ok").Number);

		// Once the scope is disposed the same error stops the host again.
		hooks.Call(hook);
		Assert.True(content.Lua.Health.Faulted);
	}

	[Fact]
	public void GlobalsCanBeSetWhileLoadingButNotAfterwards()
	{
		var log = new CollectingLuaLog();
		// shared is written at load time, before any scope locks the globals.
		var content = Load(log, "abilities/counter.lua",
			"shared = 41\nreturn { get = function() return shared + 1 end, set = function() shared = 0 end, fresh = function() other = 1 end }");
		Assert.Empty(content.Problems);
		var counter = content.Get(RulesContent.ABILITY, "COUNTER");
		Assert.Equal(42, counter.Call("get").Number);

		using (content.Lua.Contain())
		{
			// Changing an existing global and creating a new one both throw.
			Assert.Contains("globals are locked", Assert.ThrowsAny<InterpreterException>(() => counter.Call("set")).Message);
			Assert.ThrowsAny<InterpreterException>(() => counter.Call("fresh"));
		}
		// The refused write left shared at 41.
		Assert.Equal(42, counter.Call("get").Number);
	}

	[Fact]
	public void RequireReadsALibFileOfTheSameContentOnce()
	{
		var log = new CollectingLuaLog();
		var content = Load(log,
			"lib/counter.lua", "local n = 0\nreturn { next = function() n = n + 1; return n end }",
			"abilities/a.lua", "local c = require 'lib/counter'\nreturn { first = c.next() }",
			"abilities/b.lua", "local c = require 'lib.counter'\nreturn { second = c.next() }",
			"abilities/c.lua", "return require 'lib/missing'");
		Assert.Equal(1, content.Get(RulesContent.ABILITY, "A").Data("first").Number);
		// Both name forms find the one module, run once: the counter goes on from 1.
		Assert.Equal(2, content.Get(RulesContent.ABILITY, "B").Data("second").Number);
		// lib/ files are not catalogued; a missing one is the requiring file's problem.
		Assert.Equal(2, new List<ContentScript>(content.All(RulesContent.ABILITY)).Count);
		// The problem names the requiring file and the lib path it looked for; since c.lua fails,
		// only A and B are counted above.
		Assert.Contains(content.Problems, p => p.StartsWith("abilities/c.lua") && p.Contains("there is no lib/missing.lua"));
	}
}
