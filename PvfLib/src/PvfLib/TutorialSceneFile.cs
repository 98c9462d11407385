/*
 * Pulls IDs out of flat PVF token lists from tutorial scripts. Each method walks the tokens once,
 * turning Tag tokens into lowercase names through Tag and tracking which block it is in with
 * flags. BasicAction reads one string field, Action links trigger monsters to behaviors that
 * destroy, and Cinematic collects the map, monster actors and destroyed actors. Badly formed input
 * throws InvalidDataException.
 */
using System.Collections.Immutable;

namespace PvfLib;

public sealed record PvfTutorialCinematic(int MapId, ImmutableArray<int> MonsterActors, ImmutableArray<int> DestroyTargets);
public static class TutorialSceneFile
{
  /// <summary>
  /// Returns null when no basic action tag appears; a second one, or one not followed by a String
  /// token, throws.
  /// </summary>
  public static string? BasicAction(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve)
  {
    string? result=null;
    for(int i=0;i<tokens.Count;i++)
      if(Tag(tokens[i],resolve)=="basic action")
      {
        if(result!=null || i+1>=tokens.Count || tokens[i+1].Type!=PvfTokenType.String)throw new InvalidDataException("地图basic action重复或不是字符串");
        // The pre-increment moves past the value token so the loop resumes after it.
        result=resolve(tokens[++i].Value);
      }
    return result;
  }
  /// <summary>
  /// Behavior blocks are numbered from 0 in the order they appear. A trigger is kept when any
  /// object it targets is the number of a behavior containing destroy. For example, if behavior 1
  /// destroys and a trigger lists monster 5 and me 1, then 5 is returned.
  /// </summary>
  public static PvfTutorialAction Action(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve)
  {
    var cinematics=new HashSet<int>();var behaviors=new HashSet<int>();var triggers=new List<(int[] Monsters,int[] Targets)>();
    var monsters=new HashSet<int>();var objects=new HashSet<int>();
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
       // Every consecutive Integer token after the tag is a monster ID, so one tag can list
       // several.
       case "is index":if(!(trigger&&monster))continue;for(int i=tokenIndex+1;i<tokens.Count && tokens[i].Type==PvfTokenType.Integer;++i)monsters.Add(tokens[i].Value);break;
       case "do behavior":case "delay do behavior":if(trigger)targeted=true;break;
       case "me":case "checkup object":if(trigger&&targeted&&tokenIndex+1<tokens.Count && tokens[tokenIndex+1].Type==PvfTokenType.Integer)objects.Add(tokens[tokenIndex+1].Value);break;
       case "destroy":if(behavior)behaviors.Add(index);break;
       case "cinematic":if(behavior)
        {
          // Only a positive integer is accepted as a cinematic index.
          if(tokenIndex+1>=tokens.Count || tokens[tokenIndex+1].Type!=PvfTokenType.Integer || tokens[tokenIndex+1].Value<=0)throw new InvalidDataException("训练动作CINEMATIC索引无效");
          cinematics.Add(tokens[tokenIndex+1].Value);
        }
        break;}
    }
    // Both lists come out sorted ascending with duplicates removed.
    return new PvfTutorialAction(cinematics.Order().ToImmutableArray(),triggers.Where(row=>row.Targets.Any(behaviors.Contains)).SelectMany(row=>row.Monsters).Distinct().Order().ToImmutableArray());
  }
  /// <summary>
  /// Actors nest on a stack. When an actor closes, its IDs move into the enclosing group. Only a
  /// top-level actor opened before any subject has closed counts as the subject, and destroy adds
  /// the subject's IDs to the destroyed set.
  /// </summary>
  public static PvfTutorialCinematic Cinematic(IReadOnlyList<PvfToken> tokens, Func<int, string> resolve)
  {
    int map=0;bool scene=false,behavior=false,subject=false;
    var actors=new Stack<Actor>();
    var subjects=new HashSet<int>();
    var monsters=new HashSet<int>();
    var destroyed=new HashSet<int>();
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
         // The pre-increment consumes the enum tag so it is not matched as a tag of its own.
         if(tokenIndex+1>=tokens.Count || tokens[++tokenIndex].Type!=PvfTokenType.Tag)throw new InvalidDataException("CMT演员TYPE枚举缺失");
         var type=Tag(tokens[tokenIndex],resolve);actors.Peek().Monster=type=="monster";actors.Peek().Group=type=="group";break;
       case "index":
         // Only the first index inside an actor is kept.
         if(actors.Count<=0 || actors.Peek().Index>=0)continue;
         if(tokenIndex+1>=tokens.Count || tokens[tokenIndex+1].Type!=PvfTokenType.Integer)throw new InvalidDataException("CMT演员索引无效");
         actors.Peek().Index=tokens[tokenIndex+1].Value;break;
       case "/actor":
         if(actors.Count<=0)continue;
         // A group yields its gathered members; a monster yields its index, if one was set; any
         // other actor yields nothing.
         var actor=actors.Pop();var ids=actor.Group?actor.Members:actor.Monster && actor.Index>=0?[actor.Index]:[];
         monsters.UnionWith(ids);if(actors.Count>0 && actors.Peek().Group)actors.Peek().Members.UnionWith(ids);
         if(actor.Subject){subject=true;subjects.UnionWith(ids);}break;
       case "destroy":if(behavior)destroyed.UnionWith(subjects);break;}
    }
    // A behavior or actor still open at the end of the tokens is rejected.
    if(actors.Count!=0 | behavior)throw new InvalidDataException("训练CMT行为或ACTOR未闭合");
    return new PvfTutorialCinematic(map,monsters.Order().ToImmutableArray(),destroyed.Order().ToImmutableArray());
  }
  /// <summary>
  /// Non-tag tokens map to an empty string, which matches no case; for example, [Basic Action]
  /// becomes basic action.
  /// </summary>
  static string Tag(PvfToken token, Func<int, string> resolve) => token.Type!=PvfTokenType.Tag?"":resolve(token.Value).Trim('[',']').ToLowerInvariant();
  /// <summary>
  /// An Index of -1 means no index has been read yet.
  /// </summary>
  sealed class Actor{public Actor(bool subject){Subject=subject;Index=-1;Members=new HashSet<int>();}public bool Subject{get;}public bool Monster{get;set;}public bool Group{get;set;}public int Index{get;set;}public HashSet<int> Members{get;}}
}
