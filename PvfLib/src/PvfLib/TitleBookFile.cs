/*
 * Parses a tokenized title-book script into an immutable TitleBookFile made of categories,
 * per-section reward entries and adjustment triples. Read wraps the tokens in a PvfTokenDocument,
 * walks its top-level sections and branches on each section's name, passing over names it does not
 * handle. Int and Name each consume one typed token from a value array and advance a shared
 * cursor. Require turns any failed check into an InvalidDataException, so malformed input aborts
 * the whole read instead of returning partial data. Uniqueness of category names and of (category,
 * index) pairs is checked only after every section has been read.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace PvfLib;

public sealed record TitleBookSection(string Category, int Index, string LockMessage, int Emotion, int PostalItem, int PostalCount, string Sender, string Message);
public readonly record struct TitleBookAdjustment(int QuestId, int ItemId, int AchievementId);
public sealed record TitleBookRow(int Index, int Kind, int QuestId, ImmutableArray<int> Items);
public sealed record TitleBookCategory(string Name, int Capacity, ImmutableArray<TitleBookRow> Rows);
public sealed record TitleBookFile(ImmutableArray<TitleBookCategory> Categories, ImmutableArray<TitleBookSection> Sections, ImmutableArray<TitleBookAdjustment> Adjustments)
{
public static TitleBookFile Read(IReadOnlyList<PvfToken> tokens, Func<int,string> resolve)
{
var document=new PvfTokenDocument(tokens,resolve,new Dictionary<string,string>{["title collection info"]="title collection info",["section"]="section",["reward type"]="reward type",["default reward"]="default reward",["adjust list"]="adjust list",["adjust jelba list"]="adjust jelba list"},false);
var categories=ImmutableArray.CreateBuilder<TitleBookCategory>(); var sections=ImmutableArray.CreateBuilder<TitleBookSection>(); var adjustments=ImmutableArray.CreateBuilder<TitleBookAdjustment>();
foreach(var section in document.Sections)
{
var values=section.Values;
if(section.Name=="title collection info")
{
// The values are a name string, then a row count, then the rows back to back, all read through one
// cursor that Name and Int advance.
int position=0;string name=Name(resolve,values,ref position); int count=Int(values,ref position);
Require(count>0&&count<=256&&section.Children.Length==0);
var rows=ImmutableArray.CreateBuilder<TitleBookRow>();
while(position<values.Length)
{
int index=Int(values,ref position),trigger=Int(values,ref position);
Require(index>=0&&index<count&&(trigger==-1||trigger is>=0 and<=2));
// A trigger of -1 ends the row after two integers, so the row has no operands and its type is
// stored as -1. Example: name, 2, 0,0,5,1,7, 1,-1 gives rows (0,0,5,[7]) and (1,-1,-1,[]).
if(trigger==-1) {rows.Add(new TitleBookRow(index,trigger,-1,ImmutableArray<int>.Empty));continue;}
int type=Int(values,ref position),operandCount=Int(values,ref position);
// Capping operandCount at the tokens still left keeps the builder's capacity within the input. The
// loop then fills the builder exactly to that capacity, which MoveToImmutable requires.
Require((type>0||type==-1)&&operandCount>0&&operandCount<=256&&operandCount<=values.Length-position);
var operands=ImmutableArray.CreateBuilder<int>(operandCount);
for(int operandIndex=0;operandIndex<operandCount;operandIndex++){int operand=Int(values,ref position);Require(operand>0||operand==-1);operands.Add(operand);}
rows.Add(new TitleBookRow(index,trigger,type,operands.MoveToImmutable()));
}
// Every index has already been checked to lie in 0..count-1. Equal count plus distinct indices
// therefore means each index appears exactly once, in any order.
Require(rows.Count==count&&rows.Select(row=>row.Index).Distinct().Count()==count);
categories.Add(new TitleBookCategory(name,count,rows.ToImmutable()));
}
else if(section.Name=="section")
{
// index starts at -1 and rises on each "section name" child, so the first section is 0. Each step
// also resets the lock message that later reward entries carry.
Require(values.Length==1&&values[0].Type==PvfTokenType.String); string category=resolve(values[0].Value);string lockMessage="";int index=-1;
foreach(var property in section.Children)
{
if(property.Name=="section name"){index++;lockMessage="";}
else if(property.Name=="lock message")
{
var propertyValues=property.Values; Require(propertyValues.Length==1&&propertyValues[0].Type==PvfTokenType.String);
lockMessage=resolve(propertyValues[0].Value);
}
else if(property.Name=="reward type")
{
// Each "reward type" yields one entry under the current index. Because (category, index) pairs
// must be unique at the end, a second reward type under the same section name fails the read.
// Reward children with other names are skipped and leave the zero or empty defaults.
Require(index>=0); int emotion=0,item=0,count=0;string sender="",message="";
foreach(var reward in property.Children)
{
if(reward.Name=="give emotion")
{
var rewardValues=reward.Values;Require(rewardValues.Length==1&&rewardValues[0].Type==PvfTokenType.Integer&&rewardValues[0].Value>0);
emotion=rewardValues[0].Value;continue;
}
if(reward.Name=="send postal"){
var rewardValues=reward.Values;
// The item id and count must be positive integers and every later value must be a string. The
// sender and message are taken from the third and fourth values.
Require(rewardValues.Length is 4 or 5&&rewardValues[0].Type==PvfTokenType.Integer&&rewardValues[0].Value>0&&rewardValues[1].Type==PvfTokenType.Integer&&rewardValues[1].Value>0&&rewardValues.Skip(2).All(token=>token.Type==PvfTokenType.String));
item=rewardValues[0].Value;count=rewardValues[1].Value;
sender=resolve(rewardValues[2].Value);message=resolve(rewardValues[3].Value);
continue;}
}
sections.Add(new TitleBookSection(category,index,lockMessage,emotion,item,count,sender,message));
}
}
}
else if(section.Name=="adjust list"||section.Name=="adjust jelba list")
{
Require(values.Length%3==0&&values.All(token=>token.Type==PvfTokenType.Integer&&token.Value>0));
// Both adjust list names add to the same array as (quest, item, achievement) triples. For example,
// nine values give three adjustments.
for(int index=0;index<values.Length;index+=3)adjustments.Add(new TitleBookAdjustment(values[index].Value,values[index+1].Value,values[index+2].Value));
}
else if(section.Name=="default reward")Require(values.Length==0&&section.Children.Length==0);
}
Require(categories.Select(category=>category.Name).Distinct().Count()==categories.Count&&sections.Select(section=>(section.Category,section.Index)).Distinct().Count()==sections.Count);
return new(categories.ToImmutable(),sections.ToImmutable(),adjustments.ToImmutable());
}
static int Int(ImmutableArray<PvfToken> values,ref int position)
{
// When the check fails, Require throws before the increment, so the cursor is not advanced.
Require(position<values.Length&&values[position].Type==PvfTokenType.Integer);
return values[position++].Value;
}
static string Name(Func<int,string> resolve,ImmutableArray<PvfToken> values,ref int position)
{
Require(position<values.Length&&values[position].Type==PvfTokenType.String);
return resolve(values[position++].Value);
}
static void Require(bool valid)
{
    if(!valid)throw new InvalidDataException("称号簿脚本的字段、边界或重复声明无效");
}
}
