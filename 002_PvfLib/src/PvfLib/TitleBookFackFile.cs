using System.Collections.Immutable; namespace PvfLib;
public sealed record TitleBookRow(int Index,int Kind,int QuestId,ImmutableArray<int> Items); public sealed record TitleBookCategory(string Name,int Capacity,ImmutableArray<TitleBookRow> Rows);
