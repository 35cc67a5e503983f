/*
 * Each instance adds itself to a shared static list, which is created on first construction.
 */
namespace ALBELOR.Data
{
  using System.Collections;

  public class NamedEnum
  {
    public static IList List;
    public string Name;

    public NamedEnum(string name)
    {
      if (List == null) List = new ArrayList();
      List.Add(this);
      Name = name;
    }

    public override string ToString() 
    { 
      return Name; 
    }
  }
}
