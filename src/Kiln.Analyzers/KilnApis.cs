/*
 * Classifies Roslyn symbols and assemblies against the Kiln API for analyzers. The assembly
 * helpers decide by name alone whether an assembly belongs to Kiln and which service it ships as.
 * ReferencesKilnApi tells whether a compilation can see Kiln.Api at all. Member questions go
 * through a Cache instance: each of its three queries memoizes one boolean per symbol and computes
 * it with Lookup. Lookup normalizes the symbol, rejects members outside assemblies whose names
 * begin with "Kiln", accepts a marker attribute on the member, its containing type or its property
 * or event, and finally falls back to the member's documentation comment id in hash sets that the
 * nested Sets class builds from the arrays on first use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace Kiln.Analyzers
{
    /// <summary>
    /// Recognises Kiln API members that must run on the tick thread, that are
    /// advanced APIs, or that return an already completed task. A member qualifies
    /// through a marker attribute (on itself, its containing type or its property)
    /// or through its documentation comment id in one of the sets below.
    /// </summary>
    internal static class KilnApis
    {
        /// <summary>
        /// nameof on the constant's own name yields the string "TickThreadOnlyAttribute".
        /// HasAttribute compares it with AttributeClass.Name, which Roslyn reports with the
        /// Attribute suffix even when source writes [TickThreadOnly], so the short spelling at a
        /// use site still matches. RequiresTickThread passes this value to Lookup, so renaming the
        /// constant changes which attribute class name is recognised.
        /// </summary>
        internal const string TickThreadOnlyAttribute = nameof(TickThreadOnlyAttribute);
        /// <summary>
        /// Same scheme as the tick-thread marker: the value is "AdvancedApiAttribute", the full
        /// class name that HasAttribute expects, and RequiresAdvanced hands it to Lookup. An
        /// attribute class with this name counts only when its namespace is Kiln or Kiln.Api.
        /// </summary>
        internal const string AdvancedApiAttribute = nameof(AdvancedApiAttribute);

        /// <summary>
        /// Accepts an assembly by name only, in two tiers. Four fixed names pass outright; any
        /// other name needs the case-sensitive prefix "Kiln." and a remainder found in the service
        /// list, which is compared ignoring case. Traced: "Kiln.Combat" leaves "Combat", which is
        /// listed, so true; "Kiln.combat" is also true because the set ignores case; "kiln.Combat"
        /// fails the prefix; "Kiln.Combat.Tests" leaves "Combat.Tests", which is not listed, so
        /// false. This is stricter than the plain "Kiln" prefix test inside Lookup.
        /// </summary>
        internal static bool IsKilnAssembly(IAssemblySymbol? a)
        {
            // A null argument is answered false before Name is read, so a possibly null assembly
            // reference can be passed straight in without a check at the call site.
            if (a is null) return false;
            // The four equality tests that follow are ordinal and case-sensitive. "Kiln.api"
            // therefore does not equal "Kiln.Api", falls through, passes the prefix test, and
            // fails because "api" is not a service name, so it is rejected.
            string n = a.Name;
            // The facades and the outer ring every consumer reaches through.
            if (n == "Kiln.Api" || n == "Kiln.Testing" || n == "Kiln.Game" || n == "Kiln.Host") return true;
            // Otherwise only the known service project names are recognised.
            return n.StartsWith("Kiln.", StringComparison.Ordinal) && Sets.Services.Contains(n.Substring("Kiln.".Length));
        }

        /// <summary>The service an assembly ships as (Kiln.X gives X),
        /// or null for any other assembly.</summary>
        internal static string? ServiceOf(IAssemblySymbol? a)
        {
            // A null argument gives null before Name is read, the counterpart of the false that
            // IsKilnAssembly returns for the same input.
            if (a is null) return null;
            // Kiln.Testing is special-cased because "Testing" is not in the service list, so the
            // general path below would return null for it. The other fixed names that
            // IsKilnAssembly accepts, Kiln.Api, Kiln.Game and Kiln.Host, get no such case and come
            // back null here even though they count as Kiln assemblies there.
            if (a.Name == "Kiln.Testing") return "Testing";
            // The prefix test is ordinal and case-sensitive, so an assembly named "kiln.Combat"
            // has no service, while "Kiln.combat" goes on to the set lookup.
            if (!a.Name.StartsWith("Kiln.", StringComparison.Ordinal)) return null;
            // Drops the five characters of "Kiln.", so "Kiln.Audio" gives "Audio". A bare "Kiln."
            // gives the empty string, which is not in the list, and a dotted remainder such as
            // "Audio.Tests" is not in it either, so both end as null.
            string s = a.Name.Substring("Kiln.".Length);
            // The set ignores case, yet the returned text is the assembly's own spelling, not the
            // entry stored in the list: "Kiln.audio" yields "audio", not "Audio". Code that
            // compares the result with a service name has to compare ignoring case to treat both
            // spellings alike.
            return Sets.Services.Contains(s) ? s : null;
        }

        /// <summary>Whether the compilation references the assembly Kiln.Api.</summary>
        internal static bool ReferencesKilnApi(this Compilation compilation)
        {
            // Compares each referenced assembly's simple name with "Kiln.Api" by exact,
            // case-sensitive equality; version, culture and public key are not looked at, so any
            // build of Kiln.Api counts. Declared as an extension on Compilation, so it is called
            // as compilation.ReferencesKilnApi(), and it returns at the first match.
            foreach (AssemblyIdentity a in compilation.ReferencedAssemblyNames)
                if (a.Name == "Kiln.Api")
                    return true;
            // Reached when no referenced name matches, which includes a compilation with no
            // references at all; nothing is memoized, so each call walks the reference list again.
            return false;
        }

        /// <summary>[Kiln.TickThreadOnly] / [Kiln.AdvancedApi], declared in the
        /// Kiln or Kiln.Api namespace.</summary>
        internal static bool HasAttribute(ISymbol s, string name)
        {
            // Scans only attributes applied directly to s; Roslyn's GetAttributes does not include
            // those of base types, so Lookup calls this separately for the containing type and for
            // the property or event. A match needs the attribute class's simple name to equal name
            // and its namespace to display as exactly "Kiln" or "Kiln.Api"; the assembly defining
            // the attribute class is not compared. A null AttributeClass makes the first
            // comparison false through ?., so the && never evaluates the namespace test on null.
            foreach (AttributeData a in s.GetAttributes())
                if (a.AttributeClass?.Name == name && a.AttributeClass.ContainingNamespace?.ToDisplayString() is "Kiln" or "Kiln.Api")
                    return true;
            // False when nothing matched, including a symbol with no attributes at all; Lookup
            // then moves on to its next test.
            return false;
        }

        // Documentation comment ids of members that must be called on the tick thread.
        internal static readonly string[] TickThread = new[] {
            "M:Kiln.Abilities.ApplyBuff(Kiln.EntityId,System.Guid,System.Nullable{System.TimeSpan},Kiln.EntityId)",
            "M:Kiln.Abilities.Attributes.Add(Kiln.EntityId,Kiln.AbilityResource,System.Int32)",
            "M:Kiln.Abilities.Attributes.Get(Kiln.EntityId,Kiln.AbilityResource)",
            "M:Kiln.Abilities.Attributes.Get(Kiln.EntityId,System.String,System.UInt32)",
            "M:Kiln.Abilities.Attributes.Max(Kiln.EntityId,Kiln.AbilityResource)",
            "M:Kiln.Abilities.Cast(Kiln.EntityId,System.String,Kiln.CastOrigin)",
            "M:Kiln.Abilities.Instance(System.UInt32)",
            "M:Kiln.Abilities.Natives.Register(System.String,System.Int32,Kiln.NativeHandler)",
            "M:Kiln.Abilities.Natives.Wrap(System.String,Kiln.NativeWrapHandler,System.Int32)",
            "M:Kiln.Abilities.OnDamage(Kiln.DamageHandler,System.Int32)",
            "M:Kiln.Abilities.PlaySequence(Kiln.EntityId,System.Guid,Kiln.SequenceOptions)",
            "M:Kiln.Abilities.PlaySequence(Kiln.EntityId,System.Guid,System.Boolean)",
            "M:Kiln.Abilities.Programs.Refresh",
            "M:Kiln.Abilities.Programs.Register(System.Byte[])",
            "M:Kiln.Abilities.Programs.Register(System.Byte[],System.Boolean@)",
            "M:Kiln.Abilities.RunImpact(System.Guid,Kiln.WorldPosition,Kiln.ImpactOptions)",
            "M:Kiln.Abilities.RunImpact(System.String,Kiln.WorldPosition,Kiln.ImpactOptions)",
            "M:Kiln.Abilities.RunProgram(System.Guid,Kiln.WorldPosition,Kiln.ImpactOptions)",
            "M:Kiln.Abilities.SequenceOf(Kiln.EntityId)",
            "M:Kiln.AbilityCast.Impact(System.String,System.Nullable{Kiln.WorldPosition},Kiln.ImpactConfigs)",
            "M:Kiln.AbilityCast.PlaySequence(System.Guid,System.Boolean)",
            "M:Kiln.AiAccess.Get(System.String)",
            "M:Kiln.AiAccess.Get(System.String,System.Boolean@)",
            "M:Kiln.AiAccess.GetNumber(System.String)",
            "M:Kiln.AiAccess.Reset(System.String)",
            "M:Kiln.AiAccess.Set(System.String,System.Boolean)",
            "M:Kiln.AiAccess.Set(System.String,System.Double)",
            "M:Kiln.AiAccess.Set(System.String,System.String)",
            "M:Kiln.AiStats.SummonsOf(Kiln.EntityId)",
            "M:Kiln.Arsenals.Define(System.String,Kiln.ArsenalSpec)",
            "M:Kiln.Arsenals.Extend(System.Guid,Kiln.ArsenalSpec)",
            "M:Kiln.Arsenals.Extend(System.String,Kiln.ArsenalSpec)",
            "M:Kiln.Arsenals.Info(System.Guid)",
            "M:Kiln.Arsenals.JobHandler(System.UInt32,System.IntPtr,System.IntPtr)",
            "M:Kiln.Arsenals.Refresh",
            "M:Kiln.Arsenals.SelfTest",
            "M:Kiln.AttackControl.Allow(System.Int32[])",
            "M:Kiln.AttackControl.Clear",
            "M:Kiln.AttackControl.Force(System.Guid)",
            "M:Kiln.AttackControl.Force(System.Int32)",
            "M:Kiln.AttackControl.Force(System.String)",
            "M:Kiln.AttackControl.Natural",
            "M:Kiln.Attributes.Add(Kiln.EntityId,Kiln.GameAttribute,System.Int32)",
            "M:Kiln.Attributes.Add(Kiln.EntityId,System.UInt32,System.Int32)",
            "M:Kiln.Attributes.Get(Kiln.EntityId,Kiln.GameAttribute)",
            "M:Kiln.Attributes.Get(Kiln.EntityId,System.UInt32)",
            "M:Kiln.Attributes.Set(Kiln.EntityId,Kiln.GameAttribute,System.Int32)",
            "M:Kiln.Attributes.Set(Kiln.EntityId,System.UInt32,System.Int32)",
            "M:Kiln.Attributes.TryAdd(Kiln.EntityId,Kiln.GameAttribute,System.Int32,Kiln.AttributeReading@)",
            "M:Kiln.Attributes.TrySet(Kiln.EntityId,Kiln.GameAttribute,System.Int32,Kiln.AttributeReading@)",
            "M:Kiln.Boss.KilledBy(Kiln.Player)",
            "M:Kiln.Boss.get_Killed",
            "M:Kiln.Build.Add(Kiln.BuildShape,System.Byte,Kiln.BuildOptions)",
            "M:Kiln.Build.BoxAround(Kiln.WorldPosition,System.Double,System.Double,System.Double)",
            "M:Kiln.Build.BoxBetween(Kiln.WorldPosition,Kiln.WorldPosition)",
            "M:Kiln.Build.CellOf(Kiln.WorldPosition)",
            "M:Kiln.Build.CenterOf(Kiln.CellPos)",
            "M:Kiln.Build.CornerOf(Kiln.CellPos)",
            "M:Kiln.Build.Dig(Kiln.BuildShape,Kiln.BuildOptions)",
            "M:Kiln.Build.Flatten(Kiln.BuildShape,System.Double,System.Byte,Kiln.BuildOptions)",
            "M:Kiln.Build.IsLoaded(Kiln.CellBox)",
            "M:Kiln.Build.Keep(Kiln.CellBox)",
            "M:Kiln.Build.Load(Kiln.CellBox,System.Nullable{System.TimeSpan})",
            "M:Kiln.Build.Paint(Kiln.BuildShape,System.Byte,Kiln.BuildOptions)",
            "M:Kiln.Build.PlaceOnce(System.String,Kiln.Schematic,Kiln.WorldPosition,Kiln.PasteOptions)",
            "M:Kiln.Build.PlaceOnce(System.String,System.Func{System.Threading.Tasks.Task{System.Boolean}})",
            "M:Kiln.Build.PlaceProp(System.Guid,Kiln.WorldPosition,System.Nullable{System.Numerics.Quaternion},System.UInt32,Kiln.BuildOptions)",
            "M:Kiln.Build.PlaceProp(System.String,Kiln.WorldPosition,System.Nullable{System.Numerics.Quaternion},System.UInt32,Kiln.BuildOptions)",
            "M:Kiln.Build.Prop(Kiln.EntityId)",
            "M:Kiln.Build.Props(Kiln.CellBox,Kiln.PropFilter)",
            "M:Kiln.Build.Props(Kiln.WorldPosition,Kiln.WorldPosition,Kiln.PropFilter)",
            "M:Kiln.Build.Read(Kiln.CellBox)",
            "M:Kiln.Build.ReadAsync(Kiln.CellBox,System.Nullable{System.TimeSpan})",
            "M:Kiln.Build.ReadCell(Kiln.CellPos)",
            "M:Kiln.Build.Release(Kiln.CellBox)",
            "M:Kiln.Build.RemoveProp(Kiln.EntityId,Kiln.BuildOptions)",
            "M:Kiln.Build.Replace(Kiln.BuildShape,System.Byte,System.Byte,Kiln.BuildOptions)",
            "M:Kiln.Build.ShapeBox(Kiln.ShapeOp,Kiln.BuildShape,System.Double)",
            "M:Kiln.Build.Smooth(Kiln.BuildShape,System.Single,System.Int32,Kiln.BuildOptions)",
            "M:Kiln.Build.TryRead(Kiln.CellBox,Kiln.Voxel[]@)",
            "M:Kiln.Build.Undo(System.String,System.Nullable{System.TimeSpan})",
            "M:Kiln.Build.UndoEntry(System.Int64,System.Nullable{System.TimeSpan})",
            "M:Kiln.Build.Write(Kiln.CellBox,System.ReadOnlySpan{Kiln.Voxel},Kiln.BuildOptions,System.ReadOnlySpan{System.Boolean})",
            "M:Kiln.Build.WriteAsync(Kiln.CellBox,Kiln.Voxel[],Kiln.BuildOptions,System.Boolean[])",
            "M:Kiln.Build.get_Bases",
            "M:Kiln.Build.get_Grid",
            "M:Kiln.CharacterData.Carried.Contains(Kiln.CharacterKey,System.String)",
            "M:Kiln.CharacterData.Carried.Get``1(Kiln.CharacterKey,System.String)",
            "M:Kiln.CharacterData.Carried.Get``1(Kiln.EntityId,System.String)",
            "M:Kiln.CharacterData.Carried.Keys(Kiln.CharacterKey)",
            "M:Kiln.CharacterData.Carried.MigrateFromPlayerData(Kiln.CharacterKey,System.String,System.UInt64[])",
            "M:Kiln.CharacterData.Carried.Remove(Kiln.CharacterKey,System.String)",
            "M:Kiln.CharacterData.Carried.Set``1(Kiln.CharacterKey,System.String,``0)",
            "M:Kiln.CharacterData.Carried.TryGet``1(Kiln.CharacterKey,System.String,``0@)",
            "M:Kiln.CharacterData.Carried.get_Characters",
            "M:Kiln.CharacterData.Contains(Kiln.CharacterKey,System.String)",
            "M:Kiln.CharacterData.Get``1(Kiln.CharacterKey,System.String)",
            "M:Kiln.CharacterData.Get``1(Kiln.EntityId,System.String)",
            "M:Kiln.CharacterData.Keys(Kiln.CharacterKey)",
            "M:Kiln.CharacterData.MigrateFromPlayerData(Kiln.CharacterKey,System.String,System.UInt64[])",
            "M:Kiln.CharacterData.Remove(Kiln.CharacterKey,System.String)",
            "M:Kiln.CharacterData.Set``1(Kiln.CharacterKey,System.String,``0)",
            "M:Kiln.CharacterData.TryGet``1(Kiln.CharacterKey,System.String,``0@)",
            "M:Kiln.CharacterData.get_Characters",
            "M:Kiln.CharacterProgress.get_Quests",
            "M:Kiln.Chat.Broadcast(System.String)",
            "M:Kiln.Chat.Diagnostics.LastLine",
            "M:Kiln.Chat.Say(Kiln.EntityId,System.String,Kiln.EntityId)",
            "M:Kiln.Chat.Tell(Kiln.EntityId,System.String)",
            "M:Kiln.Combat.Damage(Kiln.EntityId,System.Int32,Kiln.EntityId,Kiln.DamageOptions)",
            "M:Kiln.Combat.GetHealth(Kiln.EntityId)",
            "M:Kiln.Combat.Heal(Kiln.EntityId,System.Int32)",
            "M:Kiln.Combat.Kill(Kiln.EntityId,Kiln.EntityId,Kiln.DamageOptions)",
            "M:Kiln.Combat.SetHealth(Kiln.EntityId,System.Int32)",
            "M:Kiln.Combat.SetInvulnerable(Kiln.EntityId,System.Boolean)",
            "M:Kiln.Combat.TryGetHealth(Kiln.EntityId,Kiln.Health@)",
            "M:Kiln.CommandContext.Reply(System.String)",
            "M:Kiln.Commands.Execute(Kiln.CommandSource,System.String)",
            "M:Kiln.Config.RegisterWorld``1(System.String)",
            "M:Kiln.Config.Register``1(Kiln.ConfigKind,System.String)",
            "M:Kiln.ConfigFile.Reload",
            "M:Kiln.ConfigFile.Save",
            "M:Kiln.ConfigFile.Set(System.String,System.Object)",
            "M:Kiln.ConfigFile.TrySet(System.String,System.Object,System.String@)",
            "M:Kiln.ConfigSync.CheckRoundTrip(Kiln.ConfigFile)",
            "M:Kiln.Content.Apply(System.String,System.String)",
            "M:Kiln.Content.ApplyFile(System.String)",
            "M:Kiln.Content.ConfigVocabulary",
            "M:Kiln.Content.Dump(System.String)",
            "M:Kiln.Content.OnReady(System.Action{Kiln.ContentReadyEvent})",
            "M:Kiln.Content.PackReport",
            "M:Kiln.Content.ReloadPacks",
            "M:Kiln.Content.Revert",
            "M:Kiln.Content.set_StackGuard(System.Boolean)",
            "M:Kiln.ContentEntry.Get(System.String)",
            "M:Kiln.ContentEntry.GetNumber(System.String)",
            "M:Kiln.ContentEntry.GetRef(System.String)",
            "M:Kiln.ContentEntry.Original(System.String)",
            "M:Kiln.ContentEntry.Reset(System.String)",
            "M:Kiln.ContentEntry.Set(System.String,System.Boolean)",
            "M:Kiln.ContentEntry.Set(System.String,System.Double)",
            "M:Kiln.ContentEntry.Set(System.String,System.Int32)",
            "M:Kiln.ContentEntry.Set(System.String,System.Int64)",
            "M:Kiln.ContentEntry.Set(System.String,System.String)",
            "M:Kiln.ContentEntry.Set(System.String,System.TimeSpan)",
            "M:Kiln.ContentEntry.SetInputs(System.Collections.Generic.IEnumerable{Kiln.RecipeStack})",
            "M:Kiln.ContentEntry.SetOutputs(System.Collections.Generic.IEnumerable{Kiln.RecipeStack})",
            "M:Kiln.ContentEntry.SetPerks(System.Collections.Generic.IReadOnlyList{System.String},System.Boolean)",
            "M:Kiln.ContentEntry.SetRef(System.String,System.String,System.Boolean)",
            "M:Kiln.ContentEntry.SetRefJson(System.String,System.String,System.Boolean)",
            "M:Kiln.ContentEntry.SetStacks(System.Collections.Generic.IEnumerable{Kiln.DropStack})",
            "M:Kiln.ContentEntry.get_CraftingDuration",
            "M:Kiln.ContentEntry.get_Inputs",
            "M:Kiln.ContentEntry.get_MaxStack",
            "M:Kiln.ContentEntry.get_Outputs",
            "M:Kiln.ContentEntry.get_Stacks",
            "M:Kiln.ContentEntry.set_CraftingDuration(System.TimeSpan)",
            "M:Kiln.ContentEntry.set_MaxStack(System.Int32)",
            "M:Kiln.ContentRegistry.Field(System.String)",
            "M:Kiln.ContentRegistry.Get(Kiln.ItemId)",
            "M:Kiln.ContentRegistry.Get(System.String)",
            "M:Kiln.ContentRegistry.Get(System.UInt32)",
            "M:Kiln.ContentRegistry.GetEnumerator",
            "M:Kiln.ContentRegistry.get_Count",
            "M:Kiln.ContentRegistry.get_Fields",
            "M:Kiln.ContentRegistry.get_Item(System.Int32)",
            "M:Kiln.ContentSync.CheckRoundTrip",
            "M:Kiln.Creative.Set(Kiln.EntityId,System.Boolean)",
            "M:Kiln.Creative.SetFlight(Kiln.EntityId,Kiln.CharacterFlightMode)",
            "M:Kiln.CreativeTools.Found(Kiln.EntityId)",
            "M:Kiln.CreativeTools.Give(Kiln.EntityId,Kiln.ItemId,System.Int32,System.Nullable{System.Int32},System.Nullable{Kiln.ItemRarity})",
            "M:Kiln.CreativeTools.Give(Kiln.EntityId,Kiln.ItemId,System.Int32,System.Nullable{System.Int32},System.Nullable{Kiln.ItemRarity},System.Int32,System.Boolean)",
            "M:Kiln.CreativeTools.Give(Kiln.EntityId,Kiln.ItemId,System.Int32,System.Nullable{System.Int32},System.Nullable{Kiln.ItemRarity},System.Int32,System.Boolean,System.Nullable{Kiln.SlotId})",
            "M:Kiln.CreativeTools.SetCycle(Kiln.EntityId,Kiln.TimeCycle)",
            "M:Kiln.CreativeTools.SetCycle(Kiln.TimeCycle,System.String)",
            "M:Kiln.CreativeTools.SetTime(Kiln.EntityId,System.Double)",
            "M:Kiln.CreativeTools.SetTime(System.Double,System.String)",
            "M:Kiln.CreatureCommands.Attack(Kiln.EntityId,System.Single)",
            "M:Kiln.CreatureCommands.ControlTarget(Kiln.EntityId)",
            "M:Kiln.CreatureCommands.Guard(Kiln.EntityId)",
            "M:Kiln.CreatureCommands.Guard(Kiln.EntityId,Kiln.GuardOptions)",
            "M:Kiln.CreatureCommands.Heal(System.Single)",
            "M:Kiln.CreatureCommands.MoveTo(Kiln.WorldPosition)",
            "M:Kiln.CreatureCommands.Stay",
            "M:Kiln.CreatureCommands.StopGuarding(Kiln.EntityId)",
            "M:Kiln.CreatureRef.FeatureAccess.Disable(Kiln.EnemyFeatures)",
            "M:Kiln.CreatureRef.FeatureAccess.Enable(Kiln.EnemyFeatures)",
            "M:Kiln.CreatureRef.FeatureAccess.Reset",
            "M:Kiln.CreatureRef.FeatureAccess.get_Disabled",
            "M:Kiln.CreatureRef.FeatureAccess.get_Enabled",
            "M:Kiln.CreatureRef.ForceReady(System.Boolean)",
            "M:Kiln.CreatureRef.Inspect",
            "M:Kiln.CreatureRef.LootAccess.get_Disabled",
            "M:Kiln.CreatureRef.LootAccess.get_Labels",
            "M:Kiln.CreatureRef.LootAccess.get_Slots",
            "M:Kiln.CreatureRef.LootAccess.set_Disabled(System.Boolean)",
            "M:Kiln.CreatureRef.LootAccess.set_Labels(System.Guid)",
            "M:Kiln.CreatureRef.LootAccess.set_Slots(System.ValueTuple{System.Int32,System.Int32})",
            "M:Kiln.CreatureRef.PreferTarget(Kiln.EntityId,System.Double,System.Single)",
            "M:Kiln.CreatureRef.ReleaseTarget",
            "M:Kiln.CreatureRef.Reset",
            "M:Kiln.CreatureRef.ResistanceAccess.Reset(Kiln.DamageKind)",
            "M:Kiln.CreatureRef.ResistanceAccess.get_Item(Kiln.DamageKind)",
            "M:Kiln.CreatureRef.ResistanceAccess.set_Item(Kiln.DamageKind,System.Single)",
            "M:Kiln.CreatureRef.SetPhase(System.Guid)",
            "M:Kiln.CreatureRef.SetPhase(System.String)",
            "M:Kiln.CreatureRef.get_AiEnabled",
            "M:Kiln.CreatureRef.get_Arsenal",
            "M:Kiln.CreatureRef.get_DamageFactor",
            "M:Kiln.CreatureRef.get_Faction",
            "M:Kiln.CreatureRef.get_Home",
            "M:Kiln.CreatureRef.get_Level",
            "M:Kiln.CreatureRef.get_Phase",
            "M:Kiln.CreatureRef.get_Scale",
            "M:Kiln.CreatureRef.get_SpeedFactor",
            "M:Kiln.CreatureRef.get_State",
            "M:Kiln.CreatureRef.get_Target",
            "M:Kiln.CreatureRef.get_XpFactor",
            "M:Kiln.CreatureRef.set_AiEnabled(System.Boolean)",
            "M:Kiln.CreatureRef.set_Arsenal(System.Guid)",
            "M:Kiln.CreatureRef.set_DamageFactor(System.Single)",
            "M:Kiln.CreatureRef.set_Faction(Kiln.Faction)",
            "M:Kiln.CreatureRef.set_Home(Kiln.WorldPosition)",
            "M:Kiln.CreatureRef.set_Level(System.Int32)",
            "M:Kiln.CreatureRef.set_Scale(System.Single)",
            "M:Kiln.CreatureRef.set_SpeedFactor(System.Single)",
            "M:Kiln.CreatureRef.set_XpFactor(System.Single)",
            "M:Kiln.Creatures.ApplyJson(System.String,System.String,System.String)",
            "M:Kiln.Creatures.Near(Kiln.WorldPosition,System.Double,System.Nullable{Kiln.CreatureKind})",
            "M:Kiln.Creatures.RefreshCopies(Kiln.EntityId)",
            "M:Kiln.Creatures.Spawn(System.String,Kiln.WorldPosition,System.Single,Kiln.CreatureSpawnOptions)",
            "M:Kiln.Dialogues.ApplyOption(Kiln.EntityId,Kiln.EntityId,System.String,System.String,System.Int32)",
            "M:Kiln.Dialogues.Choose(Kiln.QuestHolder,System.Int64,System.Int32)",
            "M:Kiln.Dialogues.Close(Kiln.QuestHolder)",
            "M:Kiln.Dialogues.Open(Kiln.EntityId,System.String,Kiln.EntityId,System.String)",
            "M:Kiln.Dialogues.Talk(Kiln.QuestHolder,System.String)",
            "M:Kiln.Dialogues.View(Kiln.QuestHolder)",
            "M:Kiln.EcsPrograms.Bind(System.String,Kiln.EcsProgramCallback)",
            "M:Kiln.EntityData.Clear(Kiln.EntityId)",
            "M:Kiln.EntityData.Get``1(Kiln.EntityId,System.String)",
            "M:Kiln.EntityData.Has(Kiln.EntityId,System.String)",
            "M:Kiln.EntityData.Remove(Kiln.EntityId,System.String)",
            "M:Kiln.EntityData.Set``1(Kiln.EntityId,System.String,``0)",
            "M:Kiln.EntityData.TryGet``1(Kiln.EntityId,System.String,``0@)",
            "M:Kiln.EntityData.get_Entities",
            "M:Kiln.EntityData.get_Waiting",
            "M:Kiln.EntityRef.Of(Kiln.EntityId)",
            "M:Kiln.EntityRef.get_IsAlive",
            "M:Kiln.Events.Post``1(``0)",
            "M:Kiln.Factions.Between(Kiln.EntityId,Kiln.EntityId)",
            "M:Kiln.Factions.Relate(Kiln.Faction,Kiln.Faction,Kiln.Relation,System.Boolean)",
            "M:Kiln.Factions.Reset",
            "M:Kiln.FieldAccess.Get``1(Kiln.ContentEntry,Kiln.Field{``0})",
            "M:Kiln.FieldAccess.Get``1(Kiln.ContentEntry,Kiln.ReadOnlyField{``0})",
            "M:Kiln.FieldAccess.Get``1(Kiln.GameDataEntry,Kiln.Field{``0})",
            "M:Kiln.FieldAccess.Get``1(Kiln.GameDataEntry,Kiln.ReadOnlyField{``0})",
            "M:Kiln.FieldAccess.Original``1(Kiln.ContentEntry,Kiln.Field{``0})",
            "M:Kiln.FieldAccess.Original``1(Kiln.GameDataEntry,Kiln.Field{``0})",
            "M:Kiln.FieldAccess.Reset``1(Kiln.ContentEntry,Kiln.Field{``0})",
            "M:Kiln.FieldAccess.Reset``1(Kiln.GameDataEntry,Kiln.Field{``0})",
            "M:Kiln.FieldAccess.Set``1(Kiln.ContentEntry,Kiln.Field{``0},Kiln.FieldValue{``0})",
            "M:Kiln.FieldAccess.Set``1(Kiln.GameDataEntry,Kiln.Field{``0},Kiln.FieldValue{``0})",
            "M:Kiln.FlameShrine.FoundBy(Kiln.Player)",
            "M:Kiln.GameDataConfig.Get",
            "M:Kiln.GameDataConfig.Original",
            "M:Kiln.GameDataConfig.Reset",
            "M:Kiln.GameDataConfig.Set(System.Double)",
            "M:Kiln.GameDataConfig.Set(System.Int64)",
            "M:Kiln.GameDataConfig.Set(System.String)",
            "M:Kiln.GameDataConfig.get_Exists",
            "M:Kiln.GameDataEntry.Fields(System.String,System.Int32)",
            "M:Kiln.GameDataEntry.Get(System.String)",
            "M:Kiln.GameDataEntry.GetJson(System.String)",
            "M:Kiln.GameDataEntry.GetNumber(System.String)",
            "M:Kiln.GameDataEntry.Original(System.String)",
            "M:Kiln.GameDataEntry.Reset(System.String)",
            "M:Kiln.GameDataEntry.Set(System.String,System.Boolean)",
            "M:Kiln.GameDataEntry.Set(System.String,System.Double)",
            "M:Kiln.GameDataEntry.Set(System.String,System.Guid)",
            "M:Kiln.GameDataEntry.Set(System.String,System.Int32)",
            "M:Kiln.GameDataEntry.Set(System.String,System.Int64)",
            "M:Kiln.GameDataEntry.Set(System.String,System.String)",
            "M:Kiln.GameDataEntry.Set(System.String,System.TimeSpan)",
            "M:Kiln.GameDataEntry.SetJson(System.String,System.String)",
            "M:Kiln.GameDataEvent.Get(System.String)",
            "M:Kiln.GameDataEvent.SetJson(System.String,System.String)",
            "M:Kiln.GameDataEvent.get_Duration",
            "M:Kiln.GameDataEvent.get_Time",
            "M:Kiln.GameDataEvent.set_Duration(System.TimeSpan)",
            "M:Kiln.GameDataEvent.set_Time(System.TimeSpan)",
            "M:Kiln.GameDataItemExtensions.Config(Kiln.ContentEntry,System.String)",
            "M:Kiln.GameDataItemExtensions.Data(Kiln.ContentEntry)",
            "M:Kiln.GameDataRegistry.Define(Kiln.GameDataClone)",
            "M:Kiln.GameDataRegistry.Define(System.Text.Json.Nodes.JsonObject)",
            "M:Kiln.GameDataRegistry.Dump(System.String,System.String)",
            "M:Kiln.GameDataRegistry.Get(System.Guid)",
            "M:Kiln.GameDataRegistry.Get(System.String)",
            "M:Kiln.GameDataRegistry.Get(System.UInt32)",
            "M:Kiln.GameDataRegistry.GetEnumerator",
            "M:Kiln.GameDataRegistry.IsClone(System.Guid)",
            "M:Kiln.GameDataRegistry.get_Count",
            "M:Kiln.GameDataRegistry.get_Item(System.Int32)",
            "M:Kiln.GameEvents.Each(System.String,System.Action{Kiln.ReflectedValue})",
            "M:Kiln.GameEvents.Post(System.String,System.Collections.Generic.IReadOnlyDictionary{System.String,System.Object})",
            "M:Kiln.GameSystems.Hook(System.String,System.Action,System.Action)",
            "M:Kiln.GameSystems.Profile(System.Boolean)",
            "M:Kiln.GameSystems.SetEnabled(System.String,System.Boolean)",
            "M:Kiln.GameSystems.TurnAllOn",
            "M:Kiln.GameTree.Dump(System.Boolean)",
            "M:Kiln.GameTree.GameRequest(Kiln.EntityId,System.Int32,System.UInt32)",
            "M:Kiln.GameTree.LabLoginGuard(Kiln.EntityId)",
            "M:Kiln.GameTree.LabPutInSave(Kiln.EntityId,System.UInt32,System.Int32)",
            "M:Kiln.GameTree.PointsSpent(Kiln.EntityId)",
            "M:Kiln.GameTree.Query(Kiln.EntityId,System.UInt32)",
            "M:Kiln.GameTree.Simulate(System.ValueTuple{Kiln.GameTreeSimOp,System.UInt32}[])",
            "M:Kiln.Gameplay.Inject.Craft(Kiln.EntityId,Kiln.EntityId,System.UInt32,System.Int32)",
            "M:Kiln.Gameplay.Inject.Interact(Kiln.EntityId,Kiln.EntityId,System.UInt32)",
            "M:Kiln.Gameplay.Inject.Loot(Kiln.EntityId,Kiln.EntityId,System.UInt32,System.Boolean,System.Boolean)",
            "M:Kiln.Gameplay.Protect(Kiln.ProtectionZone)",
            "M:Kiln.Gameplay.Recipe(System.UInt32)",
            "M:Kiln.Gameplay.WatchTeleports(Kiln.EntityId,System.Boolean)",
            "M:Kiln.Gameplay.WorkshopRecipes(System.UInt32)",
            "M:Kiln.InstanceData.All``1(Kiln.InstanceKey{``0})",
            "M:Kiln.InstanceData.Key``1(System.String,Kiln.InstanceKeyOptions)",
            "M:Kiln.InstanceData.Parked``1(Kiln.InstanceKey{``0})",
            "M:Kiln.ItemInstanceDataExtensions.Get``1(Kiln.ItemInstanceRef,Kiln.InstanceKey{``0})",
            "M:Kiln.ItemInstanceDataExtensions.Has``1(Kiln.ItemInstanceRef,Kiln.InstanceKey{``0})",
            "M:Kiln.ItemInstanceDataExtensions.Remove``1(Kiln.ItemInstanceRef,Kiln.InstanceKey{``0})",
            "M:Kiln.ItemInstanceDataExtensions.Set``1(Kiln.ItemInstanceRef,Kiln.InstanceKey{``0},``0)",
            "M:Kiln.ItemInstanceDataExtensions.TryGet``1(Kiln.ItemInstanceRef,Kiln.InstanceKey{``0},``0@)",
            "M:Kiln.ItemInstanceExtensions.Location(Kiln.ItemInstanceRef)",
            "M:Kiln.ItemInstanceRef.get_IsAlive",
            "M:Kiln.Items.ContainerName(Kiln.EntityId)",
            "M:Kiln.Items.Equipped(Kiln.EntityId,Kiln.EquipmentSlot)",
            "M:Kiln.Items.FindInventories(Kiln.InventoryKinds)",
            "M:Kiln.Items.Fuel.Add(Kiln.EntityId,System.Int32,System.Boolean)",
            "M:Kiln.Items.Fuel.Fill(Kiln.EntityId,System.Boolean)",
            "M:Kiln.Items.Fuel.FillAll(Kiln.EntityId,Kiln.ItemId,System.Boolean)",
            "M:Kiln.Items.Fuel.FillAll(Kiln.EntityId,System.Collections.Generic.IEnumerable{Kiln.ItemId},System.Boolean)",
            "M:Kiln.Items.Fuel.KeepFull(Kiln.EntityId,Kiln.ItemId,System.Boolean)",
            "M:Kiln.Items.Fuel.Read(Kiln.EntityId)",
            "M:Kiln.Items.Fuel.Refill(Kiln.EntityId,Kiln.FuelRefill,Kiln.ItemId,System.Boolean)",
            "M:Kiln.Items.Fuel.Set(Kiln.EntityId,System.Int32,System.Boolean)",
            "M:Kiln.Items.Fuel.SetAll(Kiln.EntityId,System.Int32,Kiln.ItemId,System.Boolean)",
            "M:Kiln.Items.Give(Kiln.EntityId,Kiln.ItemId,System.Int32,System.Nullable{Kiln.Gear},Kiln.GiveOptions,System.Nullable{Kiln.SlotId})",
            "M:Kiln.Items.Give(Kiln.EntityId,System.String,System.Int32,System.Nullable{Kiln.Gear},Kiln.GiveOptions)",
            "M:Kiln.Items.GiveRecipeResult(Kiln.EntityId,System.UInt32,System.Int32,Kiln.GiveOptions)",
            "M:Kiln.Items.Held(Kiln.EntityId)",
            "M:Kiln.Items.LabFollow(Kiln.ItemInstanceRef,System.Action{Kiln.ItemLocation,System.UInt64})",
            "M:Kiln.Items.LabMoveUnseen(Kiln.EntityId,Kiln.SlotId,Kiln.EntityId)",
            "M:Kiln.Items.Move(Kiln.EntityId,Kiln.SlotId,Kiln.EntityId,System.Int32,Kiln.MoveOptions,System.Nullable{Kiln.SlotId})",
            "M:Kiln.Items.MoveAll(Kiln.EntityId,Kiln.EntityId,Kiln.MoveOptions)",
            "M:Kiln.Items.QuickStack(Kiln.EntityId,Kiln.EntityId,Kiln.MoveOptions)",
            "M:Kiln.Items.Read(Kiln.EntityId)",
            "M:Kiln.Items.Take(Kiln.EntityId,Kiln.ItemId,System.Int32,System.Nullable{Kiln.SlotId},System.Boolean,System.Nullable{Kiln.EntityId},System.Boolean)",
            "M:Kiln.Items.TakeSlot(Kiln.EntityId,Kiln.InventorySlot,System.Boolean)",
            "M:Kiln.Journal.Find(System.String)",
            "M:Kiln.Journal.Find(System.UInt32)",
            "M:Kiln.Journal.Quests",
            "M:Kiln.Journal.State(Kiln.EntityId,Kiln.JournalQuest)",
            "M:Kiln.Journal.State(Kiln.Player,Kiln.JournalQuest)",
            "M:Kiln.Journal.States(Kiln.EntityId)",
            "M:Kiln.Knowledge.Catalog(Kiln.KnowledgeCatalog)",
            "M:Kiln.Knowledge.FindNpc(System.String)",
            "M:Kiln.Knowledge.Get(Kiln.EntityId,System.UInt32)",
            "M:Kiln.Knowledge.Get(Kiln.Player,System.String)",
            "M:Kiln.Knowledge.Grant(Kiln.EntityId,System.String,System.UInt32)",
            "M:Kiln.Knowledge.Grant(Kiln.Player,System.String,System.UInt32)",
            "M:Kiln.Knowledge.Has(Kiln.EntityId,System.String)",
            "M:Kiln.Knowledge.Has(Kiln.Player,System.String)",
            "M:Kiln.Knowledge.List(Kiln.EntityId)",
            "M:Kiln.Knowledge.Query(Kiln.EntityId,Kiln.KnowledgeQuery,Kiln.KnowledgeMode)",
            "M:Kiln.Knowledge.Resolve(System.String)",
            "M:Kiln.Knowledge.Revoke(Kiln.EntityId,System.String,System.Int32)",
            "M:Kiln.Knowledge.Revoke(Kiln.Player,System.String,System.Int32)",
            "M:Kiln.Knowledge.TryQuery(Kiln.EntityId,Kiln.KnowledgeQuery,Kiln.KnowledgeMode)",
            "M:Kiln.Knowledge.TryResolve(System.String,Kiln.KnowledgeName@)",
            "M:Kiln.Knowledge.get_Npcs",
            "M:Kiln.KnowledgeScope.Get(System.String)",
            "M:Kiln.KnowledgeScope.Get(System.UInt32)",
            "M:Kiln.KnowledgeScope.Grant(System.String,System.UInt32)",
            "M:Kiln.KnowledgeScope.Has(System.String)",
            "M:Kiln.KnowledgeScope.Has(System.UInt32)",
            "M:Kiln.KnowledgeScope.List",
            "M:Kiln.KnowledgeScope.Revoke(System.String,System.Int32)",
            "M:Kiln.KnowledgeScope.Set(System.String,System.UInt32)",
            "M:Kiln.Mod.WorldConfig``1(System.String)",
            "M:Kiln.NativeQuests.Holds(Kiln.NativeComputed,Kiln.QuestHolder)",
            "M:Kiln.NativeQuests.Resync(Kiln.QuestHolder,System.Boolean)",
            "M:Kiln.NativeQuests.Wanted(System.String,Kiln.QuestHolder)",
            "M:Kiln.Nearby.Entities(Kiln.EntityId,System.Double,System.String)",
            "M:Kiln.Nearby.Entities(Kiln.WorldPosition,System.Double,System.String)",
            "M:Kiln.Nearby.Within(System.Collections.Generic.IEnumerable{Kiln.EntityId},Kiln.EntityId,System.Double)",
            "M:Kiln.Nearby.Within(System.Collections.Generic.IEnumerable{Kiln.EntityId},Kiln.WorldPosition,System.Double)",
            "M:Kiln.NetChannel.SendNear``1(Kiln.WorldPosition,System.Double,``0,Kiln.NetPeer)",
            "M:Kiln.NpcView.InPhase(System.String)",
            "M:Kiln.NpcView.get_Health",
            "M:Kiln.NpcView.get_HealthFraction",
            "M:Kiln.NpcView.get_HealthMax",
            "M:Kiln.NpcView.get_Info",
            "M:Kiln.NpcView.get_State",
            "M:Kiln.NpcView.get_Target",
            "M:Kiln.NpcView.get_TargetDistance",
            "M:Kiln.Obelisk.ReadBy(Kiln.Player)",
            "M:Kiln.Offers.Add(Kiln.EntityId,System.String,System.UInt32,System.Action{Kiln.OfferAccepted},Kiln.OfferOptions)",
            "M:Kiln.Offers.Remove(Kiln.EntityId)",
            "M:Kiln.Offers.SpawnWithOffer(System.String,Kiln.WorldPosition,System.String,System.UInt32,System.Action{Kiln.OfferAccepted},Kiln.OfferOptions,Kiln.SpawnOptions)",
            "M:Kiln.Offers.TryAdd(Kiln.EntityId,System.String,System.UInt32,System.Action{Kiln.OfferAccepted},System.String@,Kiln.OfferOptions)",
            "M:Kiln.Overrides.Claim(System.String,System.Action,System.Action)",
            "M:Kiln.Overrides.Release(System.String)",
            "M:Kiln.Overrides.RestoreAll",
            "M:Kiln.Pacing.CapTaskWorkers(Kiln.TaskWorkerCaps)",
            "M:Kiln.Pacing.OnLoopWait(Kiln.LoopWaitHandler)",
            "M:Kiln.Pacing.OnServerWait(Kiln.ServerWaitHandler)",
            "M:Kiln.Permissions.AddPlayerToGroup(System.UInt64,System.String,System.String)",
            "M:Kiln.Permissions.MapUserGroup(System.String,System.Collections.Generic.IEnumerable{System.String})",
            "M:Kiln.Permissions.RemoveGroup(System.String)",
            "M:Kiln.Permissions.RemovePlayerFromGroup(System.UInt64,System.String)",
            "M:Kiln.Permissions.SetGroup(System.String,System.Nullable{System.Boolean},System.Collections.Generic.IEnumerable{System.String})",
            "M:Kiln.Permissions.SetGroupNode(System.String,System.String,System.Nullable{System.Boolean})",
            "M:Kiln.Permissions.SetPlayerNode(System.UInt64,System.String,System.Nullable{System.Boolean},System.String)",
            "M:Kiln.PlayerData.Contains(System.UInt64,System.String)",
            "M:Kiln.PlayerData.Get``1(System.UInt64,System.String)",
            "M:Kiln.PlayerData.Keys(System.UInt64)",
            "M:Kiln.PlayerData.Remove(System.UInt64,System.String)",
            "M:Kiln.PlayerData.Set``1(System.UInt64,System.String,``0)",
            "M:Kiln.PlayerData.TryGet``1(System.UInt64,System.String,``0@)",
            "M:Kiln.PlayerData.get_Players",
            "M:Kiln.PlayerProgression.get_UnlockedNodes",
            "M:Kiln.PlayerRef.Of(Kiln.EntityId)",
            "M:Kiln.PlayerRef.Resolve",
            "M:Kiln.PlayerRef.get_IsOnline",
            "M:Kiln.Players.Diagnostics.ProbePosition(Kiln.EntityId)",
            "M:Kiln.Players.Diagnostics.RawSlot(System.Int32)",
            "M:Kiln.ProgressFact.Holds(Kiln.EntityId)",
            "M:Kiln.ProgressFact.Holds(Kiln.Player)",
            "M:Kiln.Progression.Diagnostics.ExperienceForLevel(System.Int32)",
            "M:Kiln.Progression.Diagnostics.ProbeAttributes(System.Boolean,System.UInt32[],System.UInt32,System.UInt32)",
            "M:Kiln.Progression.Diagnostics.Simulate(System.Collections.Generic.IReadOnlyList{System.ValueTuple{Kiln.Progression.Diagnostics.SimOp,System.UInt32}})",
            "M:Kiln.Progression.UnlockedNodes(Kiln.EntityId)",
            "M:Kiln.QuestInput.Build(Kiln.QuestHolder,System.String,System.Int32)",
            "M:Kiln.QuestInput.Craft(Kiln.QuestHolder,System.String,System.Int32)",
            "M:Kiln.QuestInput.Kill(System.Nullable{Kiln.QuestHolder},System.String,System.String,System.Nullable{Kiln.WorldPosition},System.Boolean)",
            "M:Kiln.QuestInput.Reach(Kiln.QuestHolder,Kiln.WorldPosition)",
            "M:Kiln.QuestInput.SetInventory(Kiln.QuestHolder,System.String,System.Int32)",
            "M:Kiln.QuestInput.Talk(Kiln.QuestHolder,System.String,System.UInt32,System.String,System.String)",
            "M:Kiln.Quests.Abandon(System.String,Kiln.QuestHolder)",
            "M:Kiln.Quests.Advance(System.String,Kiln.QuestHolder,System.String,System.Boolean)",
            "M:Kiln.Quests.CanStart(System.String,Kiln.QuestHolder)",
            "M:Kiln.Quests.Complete(System.String,Kiln.QuestHolder)",
            "M:Kiln.Quests.Evaluate(Kiln.QuestCondition,Kiln.QuestContext)",
            "M:Kiln.Quests.Fail(System.String,Kiln.QuestHolder,System.String)",
            "M:Kiln.Quests.Of(Kiln.EntityId)",
            "M:Kiln.Quests.Of(Kiln.Player)",
            "M:Kiln.Quests.PlaceOf(System.String,System.String)",
            "M:Kiln.Quests.Progress(System.String,Kiln.QuestHolder)",
            "M:Kiln.Quests.ProgressOf(Kiln.EntityId)",
            "M:Kiln.Quests.ProgressOf(Kiln.QuestHolder)",
            "M:Kiln.Quests.Reload",
            "M:Kiln.Quests.Reset(System.String,Kiln.QuestHolder)",
            "M:Kiln.Quests.SetStep(System.String,Kiln.QuestHolder,System.String)",
            "M:Kiln.Quests.Signal(System.String,System.Nullable{Kiln.QuestHolder},System.Int32)",
            "M:Kiln.Quests.SpawnGaveUp(System.String,System.String,Kiln.QuestHolder)",
            "M:Kiln.Quests.SpawnedBy(System.String,System.String,Kiln.QuestHolder)",
            "M:Kiln.Quests.Start(System.String,Kiln.QuestHolder,System.Boolean)",
            "M:Kiln.Quests.StatusOf(System.String,Kiln.QuestHolder)",
            "M:Kiln.Quests.TrackedBy(Kiln.QuestHolder)",
            "M:Kiln.RecipeStack.Of(System.String,System.Int32)",
            "M:Kiln.RecipeStack.ToString",
            "M:Kiln.Reflected.All(System.String)",
            "M:Kiln.Reflected.Component(Kiln.EntityId,System.String)",
            "M:Kiln.ReflectedResource.Restore(System.String)",
            "M:Kiln.ReflectedResource.RestoreAll",
            "M:Kiln.ReflectedResource.Set(System.String,System.Object)",
            "M:Kiln.ReflectedResource.set_Item(System.String,System.Object)",
            "M:Kiln.ReflectedValue.Describe(System.Int32)",
            "M:Kiln.ReflectedValue.get_Bytes",
            "M:Kiln.ReflectedValue.get_Item(System.String)",
            "M:Kiln.ReflectedValue.set_Item(System.String,System.Object)",
            "M:Kiln.RuleSet.Update(Kiln.PlayerRules)",
            "M:Kiln.Rules.Apply(Kiln.EntityId,Kiln.PlayerRules,System.Nullable{System.TimeSpan},System.String)",
            "M:Kiln.Rules.Apply(Kiln.RuleScope,Kiln.PlayerRules,System.Nullable{System.TimeSpan},System.String)",
            "M:Kiln.Rules.Of(Kiln.EntityId)",
            "M:Kiln.Rules.Simulate(Kiln.EntityId,System.Boolean)",
            "M:Kiln.Schematic.Capture(Kiln.CellBox,Kiln.CaptureOptions)",
            "M:Kiln.Schematic.CaptureAsync(Kiln.CellBox,Kiln.CaptureOptions)",
            "M:Kiln.Schematic.Paste(Kiln.WorldPosition,Kiln.PasteOptions)",
            "M:Kiln.Schematic.PasteAt(Kiln.CellPos,Kiln.PasteOptions)",
            "M:Kiln.Schematic.TargetBox(Kiln.WorldPosition,System.Int32,Kiln.CellPos)",
            "M:Kiln.ScreenEffects.Play(Kiln.ScreenEffect)",
            "M:Kiln.ScreenEffects.PlayFor(Kiln.EntityId,Kiln.ScreenEffect)",
            "M:Kiln.ScreenEffects.PlayNear(Kiln.WorldPosition,System.Single,Kiln.ScreenEffect)",
            "M:Kiln.ScreenEffects.SetStrength(Kiln.ScreenHandle,System.Single)",
            "M:Kiln.ScreenEffects.Stop(Kiln.ScreenHandle,System.Boolean)",
            "M:Kiln.Selectors.Entities(Kiln.CommandSource,System.String)",
            "M:Kiln.Selectors.Players(Kiln.CommandSource,System.String)",
            "M:Kiln.Selectors.Select(Kiln.CommandSource,System.String)",
            "M:Kiln.Settings.Get(System.String)",
            "M:Kiln.Settings.Info(System.String)",
            "M:Kiln.Settings.Resend",
            "M:Kiln.Settings.Reset(System.String,System.Boolean)",
            "M:Kiln.Settings.ResetAll(System.Boolean)",
            "M:Kiln.Settings.Save",
            "M:Kiln.Settings.Set(System.String,System.Object,System.Boolean,System.Boolean)",
            "M:Kiln.Settings.TrySet(System.String,System.Object,Kiln.SettingChange@,System.String@,System.Boolean,System.Boolean)",
            "M:Kiln.Settings.get_All",
            "M:Kiln.Settings.get_Values",
            "M:Kiln.ShroudRoot.DestroyedBy(Kiln.Player)",
            "M:Kiln.Skills.ActiveEffects(Kiln.EntityId)",
            "M:Kiln.Skills.Grant(System.String,Kiln.EntityId,System.Int32)",
            "M:Kiln.Skills.Grant(System.String,Kiln.TalentHolder,System.Int32)",
            "M:Kiln.Skills.Has(Kiln.EntityId,System.String,System.String)",
            "M:Kiln.Skills.LevelOf(System.String,System.String,Kiln.TalentHolder)",
            "M:Kiln.Skills.Lock(System.String,System.String,Kiln.TalentHolder,System.Boolean)",
            "M:Kiln.Skills.Points(System.String,Kiln.TalentHolder)",
            "M:Kiln.Skills.Refresh(System.String,Kiln.TalentHolder)",
            "M:Kiln.Skills.Respec(System.String,Kiln.TalentHolder,System.Boolean)",
            "M:Kiln.Skills.State(System.String,Kiln.EntityId)",
            "M:Kiln.Skills.State(System.String,Kiln.TalentHolder)",
            "M:Kiln.Skills.Unlock(Kiln.EntityId,System.String,System.String)",
            "M:Kiln.Skills.Unlock(System.String,System.String,Kiln.TalentHolder,System.Boolean)",
            "M:Kiln.Sound.Play2D(Kiln.SoundId,System.Single,System.Nullable{Kiln.SoundScene})",
            "M:Kiln.Sound.PlayAt(Kiln.SoundId,Kiln.WorldPosition,System.Single,System.Single)",
            "M:Kiln.Sound.PlayFor(Kiln.EntityId,Kiln.SoundId,System.Single)",
            "M:Kiln.Sound.PlayMusic(Kiln.SoundId,System.Single,System.TimeSpan)",
            "M:Kiln.Sound.PlayOn(Kiln.SoundId,Kiln.EntityId,System.Single)",
            "M:Kiln.Sound.Stop(Kiln.SoundHandle,System.TimeSpan)",
            "M:Kiln.Spawn.CleanupTracked(System.String,System.String)",
            "M:Kiln.Spawn.Destroy(Kiln.EntityId)",
            "M:Kiln.Spawn.Entity(System.Guid,Kiln.WorldPosition,System.Single,Kiln.SpawnOptions)",
            "M:Kiln.Spawn.Entity(System.String,Kiln.WorldPosition,System.Single,Kiln.SpawnOptions)",
            "M:Kiln.Spawn.Exists(Kiln.EntityId)",
            "M:Kiln.Spawn.Find(System.Guid,System.Nullable{Kiln.WorldPosition},System.Double,System.Int32)",
            "M:Kiln.Spawn.FindByName(System.String,System.Nullable{Kiln.WorldPosition},System.Double,System.Int32)",
            "M:Kiln.Spawn.Group(System.String,Kiln.WorldPosition,System.Int32,System.Double,Kiln.SpawnOptions)",
            "M:Kiln.Spawn.Inspect(Kiln.EntityId)",
            "M:Kiln.Spawn.Item(System.UInt32,System.Int32,Kiln.WorldPosition,System.Int32,Kiln.SpawnOptions)",
            "M:Kiln.Spawn.Refresh",
            "M:Kiln.Spawn.get_EntityCount",
            "M:Kiln.Spire.TopReachedBy(Kiln.Player)",
            "M:Kiln.Spire.UnlockedFor(Kiln.Player)",
            "M:Kiln.Spire.get_BeaconLit",
            "M:Kiln.Spire.get_Unlocked",
            "M:Kiln.Survivor.RescuedFor(Kiln.Player)",
            "M:Kiln.Survivor.get_Rescued",
            "M:Kiln.Teleport.To(Kiln.EntityId,Kiln.WorldPosition,Kiln.TeleportOptions)",
            "M:Kiln.Teleport.ToEntity(Kiln.EntityId,Kiln.EntityId,System.Double,Kiln.TeleportOptions)",
            "M:Kiln.Teleport.ToSpawnPoint(Kiln.EntityId,Kiln.EntityId,Kiln.TeleportOptions)",
            "M:Kiln.Time.ResetWeather",
            "M:Kiln.Time.Set(System.Double,Kiln.TimeSetMode)",
            "M:Kiln.Time.Set(System.String,Kiln.TimeSetMode)",
            "M:Kiln.Time.Set(System.TimeSpan,Kiln.TimeSetMode)",
            "M:Kiln.Time.SetCycle(Kiln.TimeCycle)",
            "M:Kiln.Time.SetSpeed(System.Nullable{System.Double})",
            "M:Kiln.Time.set_OfDay(System.Double)",
            "M:Kiln.Vfx.PlayAt(Kiln.VfxId,Kiln.WorldPosition,System.Nullable{System.Numerics.Quaternion},System.Single,Kiln.VfxParams,System.Nullable{System.TimeSpan},System.Single)",
            "M:Kiln.Vfx.PlayFor(Kiln.EntityId,Kiln.VfxId,Kiln.WorldPosition,Kiln.VfxParams,System.Nullable{System.TimeSpan})",
            "M:Kiln.Vfx.PlayOn(Kiln.VfxId,Kiln.EntityId,Kiln.Slot,Kiln.Offset,Kiln.VfxParams,System.Nullable{System.TimeSpan},System.Single)",
            "M:Kiln.Vfx.Set(Kiln.VfxHandle,System.String,Kiln.Color)",
            "M:Kiln.Vfx.Set(Kiln.VfxHandle,System.String,System.Int32)",
            "M:Kiln.Vfx.Set(Kiln.VfxHandle,System.String,System.Numerics.Vector3)",
            "M:Kiln.Vfx.Set(Kiln.VfxHandle,System.String,System.Single)",
            "M:Kiln.Vfx.Stop(Kiln.VfxHandle,System.Boolean)",
            "M:Kiln.VfxTestSeams.LoopbackStop(Kiln.VfxHandle)",
            "M:Kiln.Voiceover.Narrate(Kiln.VoiceoverId,Kiln.UiText,System.UInt32,System.UInt32)",
            "M:Kiln.Voiceover.NarrateFor(Kiln.EntityId,Kiln.VoiceoverId)",
            "M:Kiln.Voiceover.Play(Kiln.VoiceoverId,Kiln.EntityId,Kiln.UiText)",
            "M:Kiln.Voiceover.PlayAt(Kiln.VoiceoverId,Kiln.WorldPosition,Kiln.UiText)",
            "M:Kiln.Voiceover.PlayFor(Kiln.EntityId,Kiln.VoiceoverId,Kiln.EntityId)",
            "M:Kiln.Voiceover.Stop(System.TimeSpan)",
            "M:Kiln.World.ComponentSize(Kiln.EntityId,System.String)",
            "M:Kiln.World.Exists(Kiln.EntityId)",
            "M:Kiln.World.Find(System.String)",
            "M:Kiln.World.Has(Kiln.EntityId,System.String)",
            "M:Kiln.World.Position(Kiln.EntityId)",
            "M:Kiln.World.ReadBytes(Kiln.EntityId,System.String)",
            "M:Kiln.World.Transform(Kiln.EntityId)",
            "M:Kiln.World.TryGetPosition(Kiln.EntityId,Kiln.WorldPosition@)",
            "M:Kiln.World.TryRead``1(Kiln.EntityId,System.String,``0@)",
            "M:Kiln.World.TryWrite``1(Kiln.EntityId,System.String,System.Int32,``0)",
            "M:Kiln.World.get_EntityCount",
            "M:Kiln.WorldData.Contains(System.String)",
            "M:Kiln.WorldData.Get``1(System.String)",
            "M:Kiln.WorldData.Remove(System.String)",
            "M:Kiln.WorldData.Set``1(System.String,``0)",
            "M:Kiln.WorldData.TryGet``1(System.String,``0@)",
            "M:Kiln.WorldData.get_Keys",
            "M:Kiln.WorldProgress.Chest(Kiln.WorldPosition,System.Double)",
            "M:Kiln.WorldProgress.Chest(System.UInt32,Kiln.WorldPosition)",
            "M:Kiln.WorldProgress.ChestOf(Kiln.EntityId)",
            "M:Kiln.WorldProgress.Chests(Kiln.WorldPosition,System.Double)",
            "M:Kiln.WorldProgress.LimitsAt(System.Int32)",
            "M:Kiln.WorldProgress.get_Flame",
            "M:Kiln.WorldProgress.get_FlameLevel",
            "M:Kiln.WorldProgress.get_Survivors",
            "M:Kiln.ZoneHandle.Update(Kiln.ProtectionZone)",
        };

        // Documentation comment ids of the advanced APIs.
        internal static readonly string[] Advanced = new[] {
            "M:Kiln.Abilities.Programs.Register(System.Byte[])",
            "M:Kiln.Abilities.Programs.Register(System.Byte[],System.Boolean@)",
            "M:Kiln.Act.Job(System.UInt32,System.UInt32)",
            "M:Kiln.Arsenals.JobHandler(System.UInt32,System.IntPtr,System.IntPtr)",
            "M:Kiln.Constants.Get(System.String)",
            "M:Kiln.Constants.TryGet(System.String,System.Int64@)",
            "M:Kiln.Hooks.Detour(System.String,Kiln.DetourHandler,System.Int32)",
            "M:Kiln.Hooks.Detour(System.UIntPtr,Kiln.DetourHandler,System.Int32)",
            "M:Kiln.Hooks.Mid(System.String,Kiln.MidHandler,System.Int32)",
            "M:Kiln.Hooks.Mid(System.UIntPtr,Kiln.MidHandler,System.Int32)",
            "M:Kiln.Is.Job(System.UInt32,System.UInt32)",
            "M:Kiln.Keep.Block(System.String,System.Int32)",
            "M:Kiln.Keep.Span``1(System.String,System.Int32)",
            "M:Kiln.Memory.Patch(System.UIntPtr,System.Byte[])",
            "M:Kiln.Memory.ReadBytes(System.UIntPtr,System.Int32)",
            "M:Kiln.Memory.Read``1(System.UIntPtr)",
            "M:Kiln.Memory.TryRead``1(System.UIntPtr,``0@)",
            "M:Kiln.Memory.Write``1(System.UIntPtr,``0)",
            "M:Kiln.NativeCall.Bytes(System.Int32)",
            "M:Kiln.OriginalCode.FindUnique(System.String)",
            "M:Kiln.OriginalCode.Read(System.UIntPtr,System.Int32)",
            "M:Kiln.OriginalCode.TryFindUnique(System.String,System.UIntPtr@,System.String@)",
            "M:Kiln.Symbols.Find(System.String)",
            "M:Kiln.Symbols.FindAll(System.String,System.Int32)",
            "M:Kiln.Symbols.Get(System.String)",
            "M:Kiln.Symbols.Hole(System.String,System.UIntPtr,System.String)",
            "M:Kiln.Symbols.LoadShipped",
            "M:Kiln.Symbols.TryGet(System.String,System.UIntPtr@)",
        };

        // Documentation comment ids of members that return an already completed task.
        internal static readonly string[] CompletedTasks = new[] {
            "M:Kiln.Abilities.ApplyBuff(Kiln.EntityId,System.Guid,System.Nullable{System.TimeSpan},Kiln.EntityId)",
            "M:Kiln.Abilities.RunImpact(System.Guid,Kiln.WorldPosition,Kiln.ImpactOptions)",
            "M:Kiln.Abilities.RunImpact(System.String,Kiln.WorldPosition,Kiln.ImpactOptions)",
            "M:Kiln.Abilities.RunProgram(System.Guid,Kiln.WorldPosition,Kiln.ImpactOptions)",
            "M:Kiln.AbilityCast.Impact(System.String,System.Nullable{Kiln.WorldPosition},Kiln.ImpactConfigs)",
            "M:Kiln.Creatures.Spawn(System.String,Kiln.WorldPosition,System.Single,Kiln.CreatureSpawnOptions)",
            "M:Kiln.LootTableHandle.Drop(Kiln.WorldPosition,System.Random)",
            "M:Kiln.Offers.SpawnWithOffer(System.String,Kiln.WorldPosition,System.String,System.UInt32,System.Action{Kiln.OfferAccepted},Kiln.OfferOptions,Kiln.SpawnOptions)",
            "M:Kiln.Spawn.Entity(System.Guid,Kiln.WorldPosition,System.Single,Kiln.SpawnOptions)",
            "M:Kiln.Spawn.Entity(System.String,Kiln.WorldPosition,System.Single,Kiln.SpawnOptions)",
            "M:Kiln.Spawn.Group(System.String,Kiln.WorldPosition,System.Int32,System.Double,Kiln.SpawnOptions)",
            "M:Kiln.Spawn.Item(System.UInt32,System.Int32,Kiln.WorldPosition,System.Int32,Kiln.SpawnOptions)",
        };

        // Service project names (the part after "Kiln.").
        internal static readonly string[] Services = new[] {
            "Abilities", "Assets", "Audio", "Blocks", "Build", "Chat", "Client", "Combat",
            "Content", "Creatures", "DevTools", "Eml", "Example", "Gameplay", "Hooks", "Items",
            "Network", "Permissions", "PlayerAnim", "Players", "Quests", "Rules", "Saves",
            "Settings", "Skills", "Spawn", "Time", "Ui", "Vfx", "World",
        };

        /// <summary>
        /// Hash-set views of the internal arrays above. Because they live in a separate nested
        /// type, they are built the first time any of them is touched, and reading KilnApis's
        /// arrays from here runs KilnApis's static initializer first, so the declaration order
        /// within KilnApis does not matter. The HashSet constructor copies the elements, so each
        /// set is a snapshot: changing an array element after first use does not change any lookup,
        /// and duplicate entries collapse to one.
        /// </summary>
        private static class Sets
        {
            /// <summary>
            /// Exact, case-sensitive ids: an entry matches only when every character of the
            /// documentation comment id agrees, including spellings such as
            /// System.Nullable{System.TimeSpan}, the @ marking ref and out parameters and ``0 for a
            /// method type parameter. An entry with a different spelling never matches anything and
            /// raises no error.
            /// </summary>
            public static readonly HashSet<string> Tick = new HashSet<string>(KilnApis.TickThread, StringComparer.Ordinal);
            /// <summary>
            /// Ordinal like Tick. Some ids appear in both tables, for example
            /// M:Kiln.Arsenals.JobHandler(System.UInt32,System.IntPtr,System.IntPtr) and both
            /// Abilities.Programs.Register overloads, so one member can be reported as
            /// tick-thread-only and advanced at the same time; each query reads only its own set.
            /// </summary>
            public static readonly HashSet<string> Advanced = new HashSet<string>(KilnApis.Advanced, StringComparer.Ordinal);
            /// <summary>
            /// The one set compared ignoring case, so "Kiln.items" is accepted like "Kiln.Items" by
            /// IsKilnAssembly and ServiceOf. Lookup never reads this set; it filters assemblies by
            /// the plain "Kiln" prefix instead.
            /// </summary>
            public static readonly HashSet<string> Services = new HashSet<string>(KilnApis.Services, StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Ordinal, read by ReturnsCompletedTask. Membership is independent of the tick table:
            /// M:Kiln.LootTableHandle.Drop(Kiln.WorldPosition,System.Random) appears here but not
            /// in TickThread, while both Spawn.Entity overloads appear in both tables.
            /// </summary>
            public static readonly HashSet<string> Completed = new HashSet<string>(KilnApis.CompletedTasks, StringComparer.Ordinal);
        }

        /// <summary>Per-symbol memo of the three lookups.</summary>
        internal sealed class Cache
        {
            /// <summary>
            /// Memo for RequiresTickThread, keyed with SymbolEqualityComparer.Default. The key is
            /// the symbol as the caller passed it, before Lookup undoes reduction and construction,
            /// so a call site's Get&lt;int&gt; and the generic definition occupy separate entries
            /// that hold the same answer. Entries are never removed, so the dictionary grows with
            /// the distinct symbols queried for as long as the Cache instance lives.
            /// </summary>
            private readonly ConcurrentDictionary<ISymbol, bool> _tick = new ConcurrentDictionary<ISymbol, bool>(SymbolEqualityComparer.Default);
            /// <summary>
            /// Memo for RequiresAdvanced, with the same keying and lifetime as _tick; the
            /// dictionaries never share entries, so one symbol can be stored in several.
            /// </summary>
            private readonly ConcurrentDictionary<ISymbol, bool> _advanced = new ConcurrentDictionary<ISymbol, bool>(SymbolEqualityComparer.Default);
            /// <summary>
            /// Memo for ReturnsCompletedTask, same rules; because Lookup is given a name no
            /// attribute can have, its answers come from the assembly filter and the id table
            /// alone.
            /// </summary>
            private readonly ConcurrentDictionary<ISymbol, bool> _completed = new ConcurrentDictionary<ISymbol, bool>(SymbolEqualityComparer.Default);

            /// <summary>
            /// GetOrAdd returns the stored answer or computes one with Lookup. Under concurrent
            /// calls for one symbol the factory can run more than once, but only one result is
            /// kept, and Lookup has no side effects and depends only on the symbol, so every caller
            /// sees the same value. Example: a call to Combat.Heal(EntityId, int) declared in an
            /// assembly whose name begins with Kiln resolves to
            /// M:Kiln.Combat.Heal(Kiln.EntityId,System.Int32), which is in Sets.Tick, so the result
            /// is true and later queries skip Lookup.
            /// </summary>
            public bool RequiresTickThread(ISymbol member) =>
                _tick.GetOrAdd(member, m => Lookup(m, Sets.Tick, TickThreadOnlyAttribute));

            /// <summary>
            /// Same memo pattern against the advanced table and AdvancedApiAttribute. A member of a
            /// type carrying [Kiln.AdvancedApi] is reported true without its id being listed,
            /// because Lookup tests the containing type's attributes before it consults the table.
            /// </summary>
            public bool RequiresAdvanced(ISymbol member) =>
                _advanced.GetOrAdd(member, m => Lookup(m, Sets.Advanced, AdvancedApiAttribute));

            // No attribute marks completed tasks; "\0" never matches an attribute name.
            public bool ReturnsCompletedTask(ISymbol member) =>
                _completed.GetOrAdd(member, m => Lookup(m, Sets.Completed, "\0"));

            /// <summary>
            /// Answers one membership question in a fixed order and returns at the first hit:
            /// normalize the symbol, reject members outside assemblies whose names begin with
            /// "Kiln", test the marker attribute on the member, on its direct containing type and
            /// on the property or event an accessor belongs to, and only then look up the
            /// documentation comment id. The attribute argument goes to HasAttribute, so the "\0"
            /// passed for completed tasks makes every attribute test miss.
            /// </summary>
            private static bool Lookup(ISymbol m, HashSet<string> set, string attribute)
            {
                // Extension methods called in reduced form map back to their declaration.
                if (m is IMethodSymbol { ReducedFrom: { } reduced }) m = reduced;
                // OriginalDefinition replaces a constructed generic method, or a member of a
                // constructed generic type, with its declaration, whose id uses the ``n
                // placeholders the tables are written in: a call to Memory.Read<int>(ptr) is
                // looked up as M:Kiln.Memory.Read``1(System.UIntPtr). It runs after the reduction
                // step above, so item.Get(key) first regains its ItemInstanceRef receiver
                // parameter, giving
                // M:Kiln.ItemInstanceDataExtensions.Get``1(Kiln.ItemInstanceRef,Kiln.InstanceKey{``0}),
                // and then loses its type arguments.
                m = m.OriginalDefinition;

                // The assembly is read from the normalized symbol, so what counts is where the
                // member is declared; for a reduced extension method this is the assembly of the
                // static declaration recovered above.
                IAssemblySymbol? assembly = m.ContainingAssembly;
                // A prefix gate, case-sensitive and without the dot that IsKilnAssembly requires:
                // any assembly name beginning with "Kiln" passes, and everything else returns
                // false before any attribute is read, as does a member with no containing
                // assembly. As a result a TickThreadOnlyAttribute in namespace Kiln counts only on
                // members declared in such an assembly.
                if (assembly is null || !assembly.Name.StartsWith("Kiln", StringComparison.Ordinal)) return false;

                // Checks the member, then its direct containing type. Only one level is inspected:
                // for a member of the nested type Kiln.CreatureRef.LootAccess, attributes on
                // LootAccess count but those on CreatureRef do not, and base types are not
                // consulted. The next test adds accessors, so a marker on a property also covers
                // its get_ and set_ methods, and one on an event covers its add_ and remove_
                // methods.
                if (HasAttribute(m, attribute) || (m.ContainingType is { } type && HasAttribute(type, attribute)))
                    return true;

                // Accessors inherit the attribute of their property or event.
                if (m is IMethodSymbol method && method.AssociatedSymbol is { } associated && HasAttribute(associated, attribute))
                    return true;

                // Last resort when no marker attribute applies. Every entry in the tables is an M:
                // method id, so accessors are matched by their method names, as in
                // M:Kiln.CreatureRef.get_Level; a property symbol itself, with a P: id, can
                // qualify only through an attribute. A symbol for which Roslyn produces no id
                // gives null and the answer false, and the set lookup is exact, so the id must
                // agree character for character with a table entry.
                string? id = m.GetDocumentationCommentId();
                return id != null && set.Contains(id);
            }
        }
    }
}
