/*
 * Event data holding a tag string and two integer indexes, which only the constructors set.
 */
using System;
namespace IVAApp
{
public class TagEventArgs : EventArgs{
  public TagEventArgs (){}
  /// <summary>
  /// Omitting the second index stores -1 in Index2.
  /// </summary>
  public TagEventArgs (string tag, int index) : this(tag, index, -1){}
  public TagEventArgs(string tag, int index, int index2){
    Tag = tag;
    Index = index;
    Index2 = index2;
  }
  public string Tag{ get; private set;}
  public int Index {get; private set;}
  public int Index2 {get; private set;}
}}
