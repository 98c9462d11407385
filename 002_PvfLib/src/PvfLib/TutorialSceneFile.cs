using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace PvfLib;

public sealed record PvfTutorialCinematic(int MapId, System.Collections.Immutable.ImmutableArray<int> MonsterActors, System.Collections.Immutable.ImmutableArray<int> DestroyTargets);
public static class TutorialSceneFile
{
  public static string? BasicAction(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve)
  {
    string? result=null;
    for(int i=0;i<tokens.Count;i++)
      if(Tag(tokens[i],resolve)=="basic action")
      {
        if(result!=null || i+1>=tokens.Count || tokens[i+1].Type!=PvfTokenType.String)throw new InvalidDataException("地图basic action重复或不是字符串");
        result=resolve(tokens[++i].Value);
      }
    return result;
  }
  public static PvfTutorialAction Action(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve)
  {
    var cinematics=new System.Collections.Generic.HashSet<int>();var behaviors=new System.Collections.Generic.HashSet<int>();var triggers=new System.Collections.Generic.List<(int[] Monsters,int[] Targets)>();
    var monsters=new System.Collections.Generic.HashSet<int>();var objects=new System.Collections.Generic.HashSet<int>();
    bool trigger=false,behavior=false,monster=false,targeted=false;int index=-1;
    for(int tokenIndex=0;tokenIndex<tokens.Count;tokenIndex++)
    {
      string tag=Tag(tokens[tokenIndex],resolve);
      switch(tag)
      {case "trigger":if(behavior)continue;trigger=true;monster=false;targeted=false;monsters.Clear();objects.Clear();break;
       case "/trigger":if(!trigger)continue;triggers.Add((monsters.ToArray(),objects.ToArray()));trigger=false;break;
       case "behavior":behavior=true;++index;break;
       case "/behavior":behavior=false;break;
       case "monster":if(trigger)monster=true;break;
       case "is index":if(!(trigger&&monster))continue;for(int i=tokenIndex+1;i<tokens.Count && tokens[i].Type==PvfTokenType.Integer;++i)monsters.Add(tokens[i].Value);break;
       case "do behavior":case "delay do behavior":if(trigger)targeted=true;break;
       case "me":case "checkup object":if(trigger&&targeted&&tokenIndex+1<tokens.Count && tokens[tokenIndex+1].Type==PvfTokenType.Integer)objects.Add(tokens[tokenIndex+1].Value);break;
       case "destroy":if(behavior)behaviors.Add(index);break;
       case "cinematic":if(behavior)
        {
          if(tokenIndex+1>=tokens.Count || tokens[tokenIndex+1].Type!=PvfTokenType.Integer || tokens[tokenIndex+1].Value<=0)throw new InvalidDataException("训练动作CINEMATIC索引无效");
          cinematics.Add(tokens[tokenIndex+1].Value);
        }
        break;}
    }
    return new PvfTutorialAction(cinematics.Order().ToImmutableArray(),triggers.Where(row=>row.Item2.Any(behaviors.Contains)).SelectMany(row=>row.Item1).Distinct().Order().ToImmutableArray());
  }
  public static PvfTutorialCinematic Cinematic(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve)
  {
    int map=0;bool scene=false,behavior=false,subject=false;
    var actors=new System.Collections.Generic.Stack<Actor>();
    var subjects=new System.Collections.Generic.HashSet<int>();
    var monsters=new System.Collections.Generic.HashSet<int>();
    var destroyed=new System.Collections.Generic.HashSet<int>();
    for(int tokenIndex=0;tokenIndex<tokens.Count;tokenIndex++)
    {
      switch(Tag(tokens[tokenIndex],resolve))
      {case "map":
         if(scene)continue;
         if(tokenIndex+1>=tokens.Count || tokens[tokenIndex+1].Type!=PvfTokenType.Integer)throw new InvalidDataException("CMT地图身份无效");
         map=tokens[tokenIndex+1].Value;break;
       case "scene":scene=true;break;
       case "behavior":behavior=true;subject=false;subjects.Clear();actors.Clear();break;
       case "/behavior":
         if(actors.Count!=0)throw new InvalidDataException("训练CMT的ACTOR未闭合");
         behavior=false;break;
       case "actor":
         if(!behavior)continue;
         if(actors.Count>=32)throw new InvalidDataException("训练CMT的ACTOR嵌套超过32层");
         actors.Push(new Actor(actors.Count==0 && !subject));break;
       case "type":
         if(actors.Count<=0)continue;
         if(tokenIndex+1>=tokens.Count || tokens[++tokenIndex].Type!=PvfTokenType.Tag)throw new InvalidDataException("CMT演员TYPE枚举缺失");
         var type=Tag(tokens[tokenIndex],resolve);actors.Peek().Monster=type=="monster";actors.Peek().Group=type=="group";break;
       case "index":
         if(actors.Count<=0 || actors.Peek().Index>=0)continue;
         if(tokenIndex+1>=tokens.Count || tokens[tokenIndex+1].Type!=PvfTokenType.Integer)throw new InvalidDataException("CMT演员索引无效");
         actors.Peek().Index=tokens[tokenIndex+1].Value;break;
       case "/actor":
         if(actors.Count<=0)continue;
         var actor=actors.Pop();var ids=actor.Group?actor.Members:actor.Monster && actor.Index>=0?[actor.Index]:[];
         monsters.UnionWith(ids);if(actors.Count>0 && actors.Peek().Group)actors.Peek().Members.UnionWith(ids);
         if(actor.Subject){subject=true;subjects.UnionWith(ids);}break;
       case "destroy":if(behavior)destroyed.UnionWith(subjects);break;}
    }
    if(actors.Count!=0 | behavior)throw new InvalidDataException("训练CMT行为或ACTOR未闭合");
    return new PvfTutorialCinematic(map,monsters.Order().ToImmutableArray(),destroyed.Order().ToImmutableArray());
  }
  static string Tag(PvfToken token, Func<int, string> resolve) => token.Type!=PvfTokenType.Tag?"":resolve(token.Value).Trim('[',']').ToLowerInvariant();
  sealed class Actor{public Actor(bool subject){Subject=subject;Index=-1;Members=new System.Collections.Generic.HashSet<int>();}public bool Subject{get;}public bool Monster{get;set;}public bool Group{get;set;}public int Index{get;set;}public System.Collections.Generic.HashSet<int> Members{get;}}
}
public sealed record EmancipateEntry(int ItemId, int Count, int Slot);
public sealed record EmancipateGroup(int Index, System.Collections.Immutable.ImmutableArray<EmancipateEntry> Inputs, System.Collections.Immutable.ImmutableArray<EmancipateEntry> Outputs);
public sealed record UpgradeChronicleFile(int TemplateId, string ScriptPath, System.Collections.Immutable.ImmutableArray<EmancipateGroup> Groups, System.Collections.Immutable.ImmutableArray<string> Diagnostics)
{
  public static UpgradeChronicleFile Parse(int id,string path,PvfToken[] tokens,Func<int,string> resolve)
  {
    var document=new PvfTokenDocument(tokens,resolve);var diagnostics=document.Diagnostics.ToList();
    var builder=System.Collections.Immutable.ImmutableArray.CreateBuilder<EmancipateGroup>();
    foreach(var section in document.Sections.Where(section=>section.Name=="emancipate group"))
    {
      if(section.Values is not[{Type:PvfTokenType.Integer} index]){diagnostics.Add("设计图配方组缺少序号");continue;}
      var input=section.Children.SingleOrDefault(child=>child.Name=="input item");var output=section.Children.SingleOrDefault(child=>child.Name=="output item");
      if(input==null || output==null || input.Values.Any(token=>token.Type!=PvfTokenType.Integer) || output.Values.Any(token=>token.Type!=PvfTokenType.Integer) || input.Values.Length%3!=0 || output.Values.Length%2!=0){diagnostics.Add("设计图配方组的输入输出声明不完整");continue;}
      var inputs=System.Collections.Immutable.ImmutableArray.CreateBuilder<EmancipateEntry>();
      for(int i=0;i<input.Values.Length;i+=3)inputs.Add(new(input.Values[i].Value,input.Values[i+1].Value,input.Values[i+2].Value));
      var outputs=System.Collections.Immutable.ImmutableArray.CreateBuilder<EmancipateEntry>();
      for(int i=0;i<output.Values.Length;i+=2)outputs.Add(new(output.Values[i].Value,output.Values[i+1].Value,0));
      builder.Add(new(index.Value,inputs.ToImmutable(),outputs.ToImmutable()));
    }
    return new(id,path,builder.ToImmutable(),diagnostics.ToImmutableArray());
  }
}
