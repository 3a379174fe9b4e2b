/*
 * Implements the NWNX Data array calls over per-object plugin state. Each call first pops a type
 * code, an object id and a tag, and Head turns these into the list stored for that combination.
 * Because the type code is part of the key, the same tag holds a separate array per element type.
 * Elements are popped and defaulted by that type code, and ArrayAt answers the type's default when
 * the index is out of range.
 */
using System;
using System.Collections.Generic;
namespace WelleDex.Game.Nwnx.Plugins;
// NWNX_Data: arrays kept as an ordered list under an "array:<type>:<tag>" key in the object's plugin state.
// Writes that fall outside the array are no-ops.
static class DataPlugin{
const string P="Data";
const int TypeFloat=0,TypeInt=1,TypeObject=2,TypeString=3;
static List<NwnxValue> Array(NwnxCall n,int type,uint obj,string tag){var st=n.State(obj);string key="array:"+type+":"+tag;
	// A missing key, or a stored value that is not a list, gets a fresh empty list stored in its
	// place. Callers therefore always get a live list, and their edits stay in the state.
	if(!st.TryGetValue(key,out var box)||box.Value is not List<NwnxValue> list){list=new List<NwnxValue>();st[key]=new NwnxValue(NwnxType.Object,list);}return list;}
/// <summary>
/// Arguments are popped in the order type, object, tag. Any further arguments, such as an index or
/// an element, are popped by the caller after this returns.
/// </summary>
static(int type,List<NwnxValue> items)Head(NwnxCall n){int type=n.PopInt();uint obj=n.PopObjectId();string tag=n.PopString();return(type,Array(n,type,obj,tag));}
static NwnxValue PopElement(NwnxCall n,int type)=>type switch{TypeFloat=>NwnxValue.Float(n.PopFloat()),TypeInt=>NwnxValue.Int(n.PopInt()),TypeObject=>NwnxValue.Object(n.PopObjectId()),_=>NwnxValue.String(n.PopString())};
static NwnxValue Default(int type)=>type switch{TypeFloat=>NwnxValue.Float(0f),TypeInt=>NwnxValue.Int(0),TypeObject=>NwnxValue.Object(0x7F000000),_=>NwnxValue.String("")};
/// <summary>
/// Compares the boxed values with Equals, so only an element of the same runtime type and value
/// matches. Answers -1 when nothing matches.
/// </summary>
static int IndexOf(List<NwnxValue> list,NwnxValue v)=>list.FindIndex(x=>Equals(x.Value,v.Value));
[NwnxFunc("Data","ArrayAt")]
static void At(NwnxCall n){var(type,a)=Head(n);int index=n.PopInt();n.Push(index>=0&&index<a.Count?a[index]:Default(type));}
[NwnxFunc("Data","ArrayClear")]
static void Clear(NwnxCall n)=>Head(n).items.Clear();
[NwnxFunc("Data","ArrayContains")]
static void Contains(NwnxCall n){var(type,a)=Head(n);n.Push(IndexOf(a,PopElement(n,type))>=0);}
[NwnxFunc("Data","ArrayCopy")]
static void Copy(NwnxCall n){int type=n.PopInt();uint obj=n.PopObjectId();string source=n.PopString();string target=n.PopString();
	// Copy pops its own arguments, with the source tag before the target tag. The target list is
	// emptied, then filled with the source's elements.
	var dst=Array(n,type,obj,target);dst.Clear();dst.AddRange(Array(n,type,obj,source));}
[NwnxFunc("Data","ArrayErase")]
static void Erase(NwnxCall n){var(_,a)=Head(n);int index=n.PopInt();if(index>=0&&index<a.Count)a.RemoveAt(index);}
[NwnxFunc("Data","ArrayFind")]
static void Find(NwnxCall n){var(type,a)=Head(n);n.Push(IndexOf(a,PopElement(n,type)));}
/// <summary>
/// An index equal to Count is accepted and appends. The index is popped before the element.
/// </summary>
[NwnxFunc("Data","ArrayInsert")]
static void Insert(NwnxCall n){var(type,a)=Head(n);int index=n.PopInt();var value=PopElement(n,type);if(index>=0&&index<=a.Count)a.Insert(index,value);}
[NwnxFunc("Data","ArrayPushBack")]
static void PushBack(NwnxCall n){var(type,a)=Head(n);a.Add(PopElement(n,type));}
/// <summary>
/// Negative sizes clamp to 0. For example, with 5 elements, size 3 removes the last 2, and size 7
/// appends 2 defaults of the array's type.
/// </summary>
[NwnxFunc("Data","ArrayResize")]
static void Resize(NwnxCall n){var(type,a)=Head(n);int size=Math.Max(0,n.PopInt());if(a.Count>size)a.RemoveRange(size,a.Count-size);while(a.Count<size)a.Add(Default(type));}
/// <summary>
/// Fisher–Yates: walking from the end, each position swaps with a random position at or before it.
/// </summary>
[NwnxFunc("Data","ArrayShuffle")]
static void Shuffle(NwnxCall n){var a=Head(n).items;for(int i=a.Count-1;i>0;i--){int j=Random.Shared.Next(i+1);(a[i],a[j])=(a[j],a[i]);}}
[NwnxFunc("Data","ArraySize")]
static void Size(NwnxCall n)=>n.Push(Head(n).items.Count);
/// <summary>
/// Ints, floats and object ids compare numerically when both sides hold the same kind. Any other
/// pair falls back to an ordinal comparison of the NwnxValue ToString text.
/// </summary>
static int CompareValues(NwnxValue x,NwnxValue y){if(x.Value is int i&&y.Value is int j)return i.CompareTo(j);
	if(x.Value is float f&&y.Value is float g)return f.CompareTo(g);if(x.Value is uint u&&y.Value is uint v)return u.CompareTo(v);
	return string.CompareOrdinal(x.ToString(),y.ToString());}
[NwnxFunc("Data","ArraySortAscending")]
static void SortAsc(NwnxCall n)=>Head(n).items.Sort(CompareValues);
/// <summary>
/// Descending order swaps the comparer's arguments rather than reversing the list afterwards.
/// </summary>
[NwnxFunc("Data","ArraySortDescending")]
static void SortDesc(NwnxCall n)=>Head(n).items.Sort((a,b)=>CompareValues(b,a));
[NwnxFunc("Data","ArraySet")]
static void Set(NwnxCall n){var(type,a)=Head(n);int index=n.PopInt();var value=PopElement(n,type);if(index>=0&&index<a.Count)a[index]=value;}
}
