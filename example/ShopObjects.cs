/*
 * Gives each example object a string indexer over its column fields that reads and writes the
 * backing fields directly, while the typed setters go through Set and mark the object changed.
 * Each subclass handles its own names and passes any other name to its base, so a name no class
 * knows reads as null and a write to it is dropped. Reference fields hold either an object or,
 * until first read, whatever the mapper stored, and Ref swaps that for the object. CopyTo,
 * WriteObject, WriteXML and ReadXMLAttribute all walk ALBELORUnit.Fields and move values only
 * through the indexer.
 */
using ALBELOR.Data;

namespace ALBELOR.Example;

/// <summary>
/// Base of the example's data objects. The indexer reads and writes a field by its model name
/// without changing the object's state; the mapper loads and saves through it.
/// </summary>
public abstract class ShopObject : DataObject
{
    public virtual object this[string field]
    {
        // The last fallback of every subclass indexer: any name not handled on the way down reads
        // as null.
        get => field switch { "Id" => _Id, "ALBELORVersion" => _ALBELORVersion, _ => null };
        set
        {
            switch (field)
            {
                case "Id": _Id = value; break;
                // Names other than these two are ignored, so a write to a field no class handles
                // is lost.
                case "ALBELORVersion": _ALBELORVersion = As<int>(value); break;
            }
        }
    }

    /// <summary>
    /// null gives default(T), so As&lt;decimal&gt;(null) is 0m; any other value must be a boxed T
    /// exactly, since unboxing a boxed long as int throws InvalidCastException.
    /// </summary>
    protected static T As<T>(object value) => value == null ? default : (T)value;

    // Marks the object changed before the value is stored, so that the original keeps the old one.
    protected void Set<T>(ref T field, T value)
    {
        // Equals compares boxed values, so setting a Name to the string it already holds leaves
        // the object unchanged.
        if (Equals(field, value))
            return;
        _SetChanged();
        field = value;
    }

    // A reference holds an object or, until it is first read, its id.
    protected T Ref<T>(ref object field, string unit) where T : class
    {
        // The lookup result is written back into the field, so only the first read goes through
        // the workspace.
        if (DataMapper.IsProxy(field))
            field = ALBELORMapper.Workspace.GetObject(unit, field);
        return (T)field;
    }

    public override void CopyTo(IDataObject obj)
    {
        // Copies the base state, then each column field from this indexer into the target's; the
        // target must be a ShopObject.
        base.CopyTo(obj);
        foreach (var field in ALBELORUnit.Fields)
        {
            if (field.IsColumn)
                ((ShopObject)obj)[field.Name] = this[field.Name];
        }
    }

    // Writes each field but the id (every record carries it) to the workspace's change stream;
    // the field id is the field's position in Unit.Fields, counted from 1.
    public override void WriteObject()
    {
        var unit = ALBELORUnit;
        for (int i = 0; i < unit.Fields.Count; i++)
        {
            var field = unit.Fields[i];
            // The id is left out because every record carries it.
            if (!field.IsColumn || field == unit.IDField)
                continue;
            // Positions include non-column fields: the fourth entry of Unit.Fields gets id 4 even
            // when an earlier entry is not a column.
            var id = (short)(i + 1);
            // A reference is tested before the value types and written as its Id cast to int,
            // Order.State arrives here as int, and a value of any type not listed matches no case
            // and is not written.
            switch (this[field.Name])
            {
                case IDataObject reference: ALBELORMapper.WriteFieldValue(this, id, (int)reference.Id); break;
                case int value: ALBELORMapper.WriteFieldValue(this, id, value); break;
                case string value: ALBELORMapper.WriteFieldValue(this, id, value); break;
                case decimal value: ALBELORMapper.WriteFieldValue(this, id, value); break;
                case DateTime value: ALBELORMapper.WriteFieldValue(this, id, value); break;
                case bool value: ALBELORMapper.WriteFieldValue(this, id, value); break;
                case null when field.IsReference: ALBELORMapper.WriteFieldValue(this, id, 0); break;
                case null: ALBELORMapper.WriteFieldValue(this, id, (string)null); break;
            }
        }
    }

    public override void WriteXML(XMLWriter writer)
    {
        var unit = ALBELORUnit;
        writer.WriteElementStart(unit.Name);
        foreach (var field in unit.Fields)
        {
            if (!field.IsColumn)
                continue;
            // A null that is not a reference matches no branch, so the field is left out of the
            // element.
            var value = this[field.Name];
            if (field.IsReference)
                writer.WriteElementReference(field.Name, value);
            else if (value is string text)
                writer.WriteElementString(field.Name, text);
            else if (value is int number)
                writer.WriteElementInt(field.Name, number);
            else if (value is decimal amount)
                writer.WriteElementDecimal(field.Name, amount);
            else if (value is DateTime date)
                writer.WriteElementDateTime(field.Name, date);
            else if (value is bool flag)
                writer.WriteElementBool(field.Name, flag);
        }
        writer.WriteElementEnd(unit.Name);
    }

    public override void ReadXMLAttribute(XMLReader reader, string name)
    {
        // A name with no field in the unit makes the reader skip its element; a missing reference
        // is passed on as 0, as in LoadFromReader.
        var field = ALBELORUnit[name];
        if (field == null)
            reader.SkipElement();
        else if (field.IsReference)
            this[name] = ALBELORMapper.Workspace.GetMapper(field.RefUnit.Name).GetObjectOrProxy(reader.ReadReference() ?? 0);
        else
            this[name] = field.DbType switch
            {
                FieldType.String or FieldType.Text => reader.ReadString(),
                FieldType.Decimal or FieldType.Money => reader.ReadDecimal(),
                FieldType.DateTime => reader.ReadDateTime(),
                FieldType.Bool => reader.ReadBool(),
                _ => reader.ReadInt()
            };
    }
}

/// <summary>
/// Base of objects of versioned units: last user, last date and expiry of the row.
/// </summary>
public abstract class VersionedObject : ShopObject, IVersioned
{
    /// <summary>
    /// Holds the IUser or what the mapper stored in its place; the User getter resolves it against
    /// the ALBELORUser unit.
    /// </summary>
    private object _User;
    private DateTime _Date;
    /// <summary>
    /// A new object starts with Common.DateTimeMax as its expiry; unlike the subclasses' setters,
    /// User, Date and Expiry assign directly without calling Set.
    /// </summary>
    private DateTime _Expiry = Common.DateTimeMax;

    public IUser User { get => Ref<IUser>(ref _User, "ALBELORUser"); set => _User = value; }
    public DateTime Date { get => _Date; set => _Date = value; }
    public DateTime Expiry { get => _Expiry; set => _Expiry = value; }

    /// <summary>
    /// The model's ALBELORLastUser, ALBELORLastDate and ALBELORExpiryDate columns map onto User,
    /// Date and Expiry.
    /// </summary>
    public override object this[string field]
    {
        get => field switch
        {
            "ALBELORLastUser" => _User,
            "ALBELORLastDate" => _Date,
            "ALBELORExpiryDate" => _Expiry,
            _ => base[field]
        };
        set
        {
            switch (field)
            {
                case "ALBELORLastUser": _User = value; break;
                case "ALBELORLastDate": _Date = As<DateTime>(value); break;
                case "ALBELORExpiryDate": _Expiry = As<DateTime>(value); break;
                default: base[field] = value; break;
            }
        }
    }
}

public class ALBELORUser : ShopObject, IUser
{
    private string _UserName;

    /// <summary>
    /// Set marks the object changed; a write through the indexer with the same name does not.
    /// </summary>
    public string UserName { get => _UserName; set => Set(ref _UserName, value); }

    public override object this[string field]
    {
        get => field == "UserName" ? _UserName : base[field];
        set
        {
            if (field == "UserName")
                _UserName = (string)value;
            else
                base[field] = value;
        }
    }
}

public class Customer : VersionedObject
{
    private string _Name;
    private string _City;

    public string Name { get => _Name; set => Set(ref _Name, value); }
    public string City { get => _City; set => Set(ref _City, value); }

    public override object this[string field]
    {
        get => field switch { "Name" => _Name, "City" => _City, _ => base[field] };
        set
        {
            switch (field)
            {
                case "Name": _Name = (string)value; break;
                case "City": _City = (string)value; break;
                default: base[field] = value; break;
            }
        }
    }
}

/// <summary>
/// Open is 0, so a new Order, or one whose State is set to null through the indexer, is Open.
/// </summary>
public enum OrderState
{
    Open,
    Shipped,
    Cancelled
}

public class Order : ShopObject
{
    private object _Customer;
    private DateTime _Date;
    private decimal _Amount;
    private bool _Paid;
    private OrderState _State;

    /// <summary>
    /// The getter resolves a stored id against the Customer unit on first read.
    /// </summary>
    public Customer Customer { get => Ref<Customer>(ref _Customer, "Customer"); set => Set(ref _Customer, value); }
    public DateTime Date { get => _Date; set => Set(ref _Date, value); }
    public decimal Amount { get => _Amount; set => Set(ref _Amount, value); }
    public bool Paid { get => _Paid; set => Set(ref _Paid, value); }
    public OrderState State { get => _State; set => Set(ref _State, value); }

    public override object this[string field]
    {
        // State is exposed as int, so the mapper, the change stream and the XML writer all see an
        // int; the setter turns it back through As<int>, so 2 gives Cancelled.
        get => field switch
        {
            "Customer" => _Customer,
            "Date" => _Date,
            "Amount" => _Amount,
            "Paid" => _Paid,
            "State" => (int)_State,
            _ => base[field]
        };
        set
        {
            switch (field)
            {
                case "Customer": _Customer = value; break;
                case "Date": _Date = As<DateTime>(value); break;
                case "Amount": _Amount = As<decimal>(value); break;
                case "Paid": _Paid = As<bool>(value); break;
                case "State": _State = (OrderState)As<int>(value); break;
                default: base[field] = value; break;
            }
        }
    }
}
