/*
 * Loads the Shop model and registers a ShopMapper for each of the units ALBELORUser, Customer and
 * Order. Every lookup by unit name goes through GetMapper, which ignores case, and the name-based
 * helpers give null when no mapper matches.
 */
using System.Collections;
using ALBELOR.Data;

namespace ALBELOR.Example;

/// <summary>
/// The example's workspace: the Shop model, one mapper per unit and the model's constants.
/// </summary>
public class ShopWorkspace : Workspace
{
    public class CustomerConstants
    {
        public Customer WalkIn;
    }

    public class ShopConstants
    {
        public CustomerConstants Customer = new CustomerConstants();
    }

    public ShopConstants Constants = new ShopConstants();

    public override void InitModel()
    {
        Model.LoadFromRes("Shop.xml");
        AddMapper(new ShopMapper<ALBELORUser>("ALBELORUser"));
        AddMapper(new ShopMapper<Customer>("Customer"));
        AddMapper(new ShopMapper<Order>("Order"));
    }

    public DataMapper Customers => GetMapper("Customer");
    public DataMapper Orders => GetMapper("Order");

    /// <summary>
    /// string.Compare with ignoreCase true lets "customer" find the Customer mapper; FirstOrDefault
    /// gives null when no mapper matches.
    /// </summary>
    public override DataMapper GetMapper(string name) =>
        MapperList.FirstOrDefault(m => string.Compare(m.Unit.Name, name, true) == 0);

    /// <summary>
    /// The null-conditional calls give null, not an exception, for an unknown unit name.
    /// </summary>
    public override object CreateObject(string name) => GetMapper(name)?.CreateObject();

    public override object GetObject(string name, object id) => GetMapper(name)?.GetObject(id);

    public override object GetMapObject(string name, object id) => GetMapper(name)?[id];

    public override IList GetList(string name) => GetMapper(name)?.GetFullList();
}
