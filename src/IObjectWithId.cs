namespace ALBELOR.Math;

/// <summary>
/// An object identified by an id.
/// </summary>
public interface IObjectWithId
{
    object Id { get; set; }
}
