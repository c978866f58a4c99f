/*
 * Serializable wrapper around an integer list that starts empty at construction.
 */
using System.Collections.Generic;

[System.Serializable]
public class ListOfInt {
  public List<int> list;

  public ListOfInt() {
    list = new List<int>();
  }
}
