/*
 * Holds a numbered, named channel's pulse groups in an observable collection, so clearing or
 * appending groups raises change notifications, and the channel displays as its name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Charts
{
  #region Pulse Groups

  class PulseGroupChannel
  {
    public ObservableCollection<IPulseGroup> Groups { get; } = new ObservableCollection<IPulseGroup>();

    public int Number { get; set; }
    public string Name { get; set; }

    public void Clear()
    {
      Groups.Clear();
    }

    public void AddRange( IEnumerable<IPulseGroup> items )
    {
      // Each group is added separately, so each raises its own change notification; a null
      // sequence throws.
      foreach (var group in items)
      {
        Groups.Add( group );
      }
    }

    public override string ToString()
    {
      return Name;
    }
  }
  #endregion

}
