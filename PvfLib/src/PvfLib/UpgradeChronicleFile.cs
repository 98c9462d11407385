/*
 * Parses a tokenized upgrade-chronicle script into emancipate groups without throwing on bad
 * groups. Every top-level section named emancipate group must hold one integer index and one child
 * each for input item and output item, with integer-only values. Inputs are read as triples and
 * outputs as pairs. A group that breaks a rule is skipped and adds a diagnostic to those already
 * reported by the token document.
 */
using System.Collections.Immutable;

namespace PvfLib;

public sealed record EmancipateEntry(int ItemId, int Count, int Slot);
public sealed record EmancipateGroup(int Index, ImmutableArray<EmancipateEntry> Inputs, ImmutableArray<EmancipateEntry> Outputs);
public sealed record UpgradeChronicleFile(int TemplateId, string ScriptPath, ImmutableArray<EmancipateGroup> Groups, ImmutableArray<string> Diagnostics)
{
  public static UpgradeChronicleFile Parse(int id,string path,PvfToken[] tokens,Func<int,string> resolve)
  {
    var document=new PvfTokenDocument(tokens,resolve);var diagnostics=document.Diagnostics.ToList();
    var builder=ImmutableArray.CreateBuilder<EmancipateGroup>();
    foreach(var section in document.Sections.Where(section=>section.Name=="emancipate group"))
    {
      // The values must be exactly one integer token. A group with no index or with extra values
      // is skipped.
      if(section.Values is not[{Type:PvfTokenType.Integer} index]){diagnostics.Add("设计图配方组缺少序号");continue;}
      var input=section.Children.SingleOrDefault(child=>child.Name=="input item");var output=section.Children.SingleOrDefault(child=>child.Name=="output item");
      // Input lengths must be a multiple of 3 and output lengths a multiple of 2. So input `10 1`
      // is rejected. Empty value lists pass this check and yield a group with no entries.
      if(input==null || output==null || input.Values.Any(token=>token.Type!=PvfTokenType.Integer) || output.Values.Any(token=>token.Type!=PvfTokenType.Integer) || input.Values.Length%3!=0 || output.Values.Length%2!=0){diagnostics.Add("设计图配方组的输入输出声明不完整");continue;}
      var inputs=ImmutableArray.CreateBuilder<EmancipateEntry>();
      // Each triple is read in order as item ID, count and slot. For example, `10 1 2` becomes
      // item 10, count 1, slot 2.
      for(int i=0;i<input.Values.Length;i+=3)inputs.Add(new(input.Values[i].Value,input.Values[i+1].Value,input.Values[i+2].Value));
      var outputs=ImmutableArray.CreateBuilder<EmancipateEntry>();
      // Outputs carry no slot value, so the slot is fixed at 0. For example, `20 2` becomes item
      // 20, count 2, slot 0.
      for(int i=0;i<output.Values.Length;i+=2)outputs.Add(new(output.Values[i].Value,output.Values[i+1].Value,0));
      // Groups are kept in the order their sections appear, not sorted by index.
      builder.Add(new(index.Value,inputs.ToImmutable(),outputs.ToImmutable()));
    }
    return new(id,path,builder.ToImmutable(),diagnostics.ToImmutableArray());
  }
}
