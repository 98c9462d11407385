/*
 * Reads tutorial flow declarations, one per job, into flat records holding the dungeon, the
 * after-tutorial value, the intro path and the town position. Every top-level section must be a
 * "tutorial flow" whose three children are "dungeon index", "intro" and "go town". Intro and go
 * town each need exactly two children. Field and Integers enforce single occurrence, shape and
 * integer counts, throwing InvalidDataException on any mismatch.
 */
using System.Collections.Immutable;
using System.IO;
namespace PvfLib;
public sealed record PvfTutorialFlow(string Job,int DungeonId,int AfterTutorial,string IntroPath,int Town,int Area,int X,int Y);
public readonly record struct PvfTutorialReward(int Progress,int ItemId,int Count);
public static class TutorialFile {
    public static ImmutableArray<PvfTutorialFlow> Flows(IReadOnlyList<PvfToken> tokens,Func<int,string> resolve) {
        var sections=new PvfTokenDocument(tokens,resolve).Sections; var result=ImmutableArray.CreateBuilder<PvfTutorialFlow>();
        foreach(var row in sections) {
            // Exactly three children, plus Field's exactly-one lookup for each of the three names,
            // means no other child names are accepted.
            if(row.Name!="tutorial flow"||row.Values is not [{Type:PvfTokenType.String}]||row.Children.Length!=3) throw new InvalidDataException("训练流程声明或职业字段无效");
            var dungeon=Field(row,"dungeon index"); var intro=Field(row,"intro"); var town=Field(row,"go town");
            if(intro.Values.Length!=0||intro.Children.Length!=2||town.Values.Length!=0||town.Children.Length!=2) throw new InvalidDataException("训练影片或回城声明无效");
            // "town" supplies Town and Area, and "startpos" supplies X and Y, in that order.
            var townPoint=Integers(Field(town,"town"),2); var start=Integers(Field(town,"startpos"),2); var path=Field(intro,"intro path");
            if(path.Values is not [{Type:PvfTokenType.String}] || path.Children.Length!=0) throw new InvalidDataException("训练影片路径不是单字符串");
            result.Add(new PvfTutorialFlow(resolve(row.Values[0].Value),Integers(dungeon,1)[0],Integers(Field(intro,"after tutorial"),1)[0],resolve(path.Values[0].Value),townPoint[0],townPoint[1],start[0],start[1]));
        }
        // Job names are compared ignoring case, so "Swordman" and "swordman" count as duplicates.
        if(result.Count==0||result.Select(row=>row.Job).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=result.Count) throw new InvalidDataException("训练流程为空或职业重复");
        return result.ToImmutable();
    }
    static PvfTokenSection Field(PvfTokenSection parent,string name){ var match=parent.Children.Where(row=>row.Name==name).ToArray(); if(match.Length!=1) throw new InvalidDataException("训练字段缺失或重复: "+name); return match[0]; }
    static int[] Integers(PvfTokenSection field,int count){ if(field.Children.Length!=0||field.Values.Length!=count||field.Values.Any(token=>token.Type!=PvfTokenType.Integer)) throw new InvalidDataException("训练字段整数数量或类型无效: "+field.Name); return field.Values.Select(token=>token.Value).ToArray(); }
}
public sealed record PvfTutorialAction(ImmutableArray<int> Cinematics,ImmutableArray<int> DestroySelectedMonsters);
