/*
 * Validates the declaration fields of talisman and rune item files, then builds records that pair
 * the base equipment or stackable parse with the declared grow types, skill index and rune option.
 * Both Parse methods read the tokens once into a checked document through TalismanItemFields and
 * query it by section name. Any malformed, repeated or nested field throws InvalidDataException
 * before the base parse runs over the same tokens.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
namespace PvfLib; public sealed record TalismanFile(EquipmentFile Equipment, ImmutableArray<int>? DeclaredGrowTypes, int? DeclaredSkillIndex)
{
 public static TalismanFile Parse(int templateId,string path,PvfToken[] tokens,Func<int,string> resolve)
 { var document=TalismanItemFields.Read(tokens,resolve);
  // The results are discarded; the calls only reject these sections when they repeat or appear
  // nested.
  TalismanItemFields.Section(document,"equipment type"); TalismanItemFields.Section(document,"usable job");
  var growTypes=TalismanItemFields.Integers(document,"useable growtype"); var skill=TalismanItemFields.Integer(document,"rune skillindex");
  return new TalismanFile(EquipmentFile.Parse(templateId,path,tokens,resolve),growTypes,skill); }
}
public sealed record RuneOptionDeclaration(string Camp,int Grade); public sealed record RuneFile(StackableFile Stackable,int? DeclaredSkillIndex,RuneOptionDeclaration? Option)
{ public static RuneFile Parse(int templateId,string path,PvfToken[] tokens,Func<int,string> resolve)
 { var document=TalismanItemFields.Read(tokens,resolve); TalismanItemFields.Section(document,"stackable type"); TalismanItemFields.Section(document,"usable job");
  var skill=TalismanItemFields.Integer(document,"rune skillindex"); var option=TalismanItemFields.Section(document,"rune option"); RuneOptionDeclaration? declaration=null;
  // The string token's Value is a pool index, so it goes through resolve both for the blank check
  // and for Camp.
  if(option!=null){if(option.Children.Length!=0||option.Values.Length!=2||option.Values[0].Type!=PvfTokenType.String||option.Values[1].Type!=PvfTokenType.Integer||string.IsNullOrWhiteSpace(resolve(option.Values[0].Value)))throw new InvalidDataException("符文rune option必须为阵营字符串及品级整数"); declaration=new RuneOptionDeclaration(resolve(option.Values[0].Value),option.Values[1].Value);}
  // Parsed only to validate it; the grow types are not stored on the rune.
  TalismanItemFields.Integers(document,"usable first growtype"); return new RuneFile(StackableFile.Parse(templateId,path,tokens,resolve),skill,declaration); }
}
internal static class TalismanItemFields
{
 internal static PvfTokenDocument Read(PvfToken[] tokens,Func<int,string> resolve)
 {
  // Maps each of these three names to itself.
  var document=new PvfTokenDocument(tokens,resolve,new Dictionary<string,string>{["usable job"]="usable job",["useable growtype"]="useable growtype",["usable first growtype"]="usable first growtype"},false);
  // Only the first diagnostic is reported.
  if(!document.Diagnostics.IsEmpty)throw new InvalidDataException("护石或符文声明结构无效: "+document.Diagnostics[0]); return document;
 }
 /// <summary>
 /// A name found inside any child at any depth is rejected even when no top-level section has it.
 /// </summary>
 internal static PvfTokenSection? Section(PvfTokenDocument document,string name){var sections=document.Sections.Where(section=>section.Name==name).ToArray(); if(sections.Length>1 || document.Sections.Any(section=>ContainsNested(section,name)))throw new InvalidDataException("护石或符文字段重复或嵌套: "+name); return sections.SingleOrDefault();}
 internal static bool ContainsNested(PvfTokenSection section,string name)=>section.Children.Any(child=>child.Name==name||ContainsNested(child,name));
 /// <summary>
 /// An absent section gives null; a present one gives its integers, for example values 1 2 give [1,
 /// 2].
 /// </summary>
 internal static ImmutableArray<int>? Integers(PvfTokenDocument document,string name)
 { var section=Section(document,name); if(section==null)return null; if(section.Values.IsEmpty||!section.Children.IsEmpty||section.Values.Any(token=>token.Type!=PvfTokenType.Integer))throw new InvalidDataException("护石或符文字段必须为非空整数序列: "+name); return section.Values.Select(token=>token.Value).ToImmutableArray(); }
 /// <summary>
 /// Values 3 4 throw, because exactly one integer is required.
 /// </summary>
 internal static int? Integer(PvfTokenDocument document,string name)=>Integers(document,name) is {} values ? values.Length==1?values[0]:throw new InvalidDataException("护石或符文字段必须为单个整数: "+name) : null;
}
