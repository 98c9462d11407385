/*
 * Reads an experience-growth consumable from a token stream into a record and collects problems as
 * diagnostic strings. It builds a PvfTokenDocument, reports duplicate section names, then checks
 * three optional sections: increase status type, cooltime group and impossible jobs. A section is
 * used only when it appears once, has no children and holds the right token types; otherwise a
 * diagnostic is added and the field stays null or empty. The same tokens are parsed again by
 * StackableFile.Parse for the stackable envelope.
 */
using System.Collections.Immutable;

namespace PvfLib;

/// <summary>An experience-growth consumable: the stackable envelope, its `increase status type` union, a cooldown group and a resolved excluded-job list.</summary>
public sealed record ExperienceConsumableFile(StackableFile Stackable, StackableTypeDeclaration Effect, int? CoolGroup, ImmutableArray<string> ExcludedJobs, ImmutableArray<string> DeclaredFields, ImmutableArray<string> Diagnostics) {
    /// <summary>Builds the union from the one value or a well-formed 3-value/level row table; malformed optional value tables remain diagnostics.</summary>
    public static ExperienceConsumableFile Parse(int id, string path, PvfToken[] tokens, Func<int, string> resolve) {
        var document=new PvfTokenDocument(tokens,resolve);
        var diagnostics=document.Diagnostics.ToList();
        // A duplicated field also fails the single-row pattern below, so it yields both this
        // diagnostic and its own.
        foreach(var duplicate in document.Sections.GroupBy(section=>section.Name).Where(group=>group.Count()!=1))diagnostics.Add($"重复经验物品字段：{duplicate.Key}");
        var effect=document.Sections.Where(section=>section.Name=="increase status type").ToArray();
        StackableTypeDeclaration? typedEffect=null;
        // "[levelUpByTable]" with 6 integers gives (7-1)%3==0, so it is accepted; with 5 integers
        // it is rejected. Any other type string needs exactly one integer.
        if(effect is [{ } increase] && increase.Children.Length==0 && increase.Values.Length>=2 && effect[0].Values[0].Type==PvfTokenType.String && effect[0].Values.Skip(1).All(token=>token.Type==PvfTokenType.Integer) && (effect[0].Values.Length==2 || resolve(effect[0].Values[0].Value)=="[levelUpByTable]" && (effect[0].Values.Length-1)%3==0))typedEffect=new(resolve(effect[0].Values[0].Value),effect[0].Values.Skip(1).Select(token=>token.Value).ToImmutableArray());else if(effect.Length!=0)diagnostics.Add("经验增量声明不是单值或完整等级表");
        // A negative group such as -1 becomes a diagnostic and leaves coolGroup null.
        var cool=document.Sections.Where(section=>section.Name=="cooltime group").ToArray();int? coolGroup=null;if(cool is [{ } cooltime] && cooltime.Children.Length==0 && cooltime.Values.Length==1 && cool[0].Values[0].Type==PvfTokenType.Integer && cool[0].Values[0].Value>=0)coolGroup=cool[0].Values[0].Value;else if(cool.Length!=0)diagnostics.Add("经验物品冷却组无效");
        // An impossible jobs row with no values is accepted and gives an empty list.
        ImmutableArray<string> impossible=[];var impossibleSections=document.Sections.Where(section=>section.Name=="impossible jobs").ToArray();if(impossibleSections is [{ } jobs] && jobs.Children.Length==0 && impossibleSections[0].Values.All(token=>token.Type==PvfTokenType.String))impossible=impossibleSections[0].Values.Select(token=>resolve(token.Value)).ToImmutableArray();else if(impossibleSections.Length!=0)diagnostics.Add("经验物品排除职业声明无效");
        // DeclaredFields keeps every section name in document order, including duplicates.
        return new(StackableFile.Parse(id,path,tokens,resolve),typedEffect,coolGroup,impossible,[..document.Sections.Select(section=>section.Name)],[..diagnostics]);
    }
}
