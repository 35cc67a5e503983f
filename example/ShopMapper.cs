/*
 * Loads rows of one unit into objects of type T and binds T's values back into command parameters,
 * moving every value through the ShopObject string indexer rather than through typed properties.
 * Reading and writing both walk Unit.Fields in order. Reference fields are turned into objects or
 * proxies by the mapper of the unit they point to. ReadField and NullField apply change-stream
 * entries whose field ids are Unit.Fields positions counted from 1, the same numbering
 * ShopObject.WriteObject uses.
 */
using System.Data;
using ALBELOR.Data;

namespace ALBELOR.Example;

/// <summary>
/// Mapper of one unit to its object class. Columns and parameters go in Unit.Fields order and are
/// matched to the object's fields by name.
/// </summary>
public class ShopMapper<T> : DataMapper where T : ShopObject, new()
{
    public ShopMapper(string unitName)
    {
        _UnitName = unitName;
    }

    public override IDataObject NewObject() => new T();

    public override bool Accepts(object obj) => obj is T;

    public override IDataList NewObjectList() => new DataList();

    /// <summary>
    /// Looks up, through the workspace, the mapper of the unit a reference field points to.
    /// </summary>
    private DataMapper RefMapper(Field field) => Workspace.GetMapper(field.RefUnit.Name);

    protected override void LoadFromReader(IDataObject obj, IDataReader reader)
    {
        var shopObject = (ShopObject)obj;
        // col advances only on column fields, so the reader's columns must follow Unit.Fields with
        // non-column fields removed: for Id, Name, a non-column field, then City, City is read
        // from column 2.
        int col = 0;
        foreach (var field in Unit.Fields)
        {
            if (!field.IsColumn)
                continue;
            var value = reader.IsDBNull(col) ? null : reader.GetValue(col);
            col++;
            // A NULL reference column reaches GetObjectOrProxy as 0; any other id gives whatever
            // that mapper returns for it.
            shopObject[field.Name] = field.IsReference ? RefMapper(field).GetObjectOrProxy(value ?? 0) : value;
        }
        // The indexer leaves the object's state alone, so the loaded state is set once, after
        // every field holds its value.
        obj._SetLoaded();
    }

    protected override void SetParam(IDataParameter parameter, IDataObject obj, int index)
    {
        // index addresses Unit.Fields directly, not a count of column fields.
        var field = Unit.Fields[index];
        var value = ((ShopObject)obj)[field.Name];
        if (field.IsReference)
        {
            if (field.Required)
                ParameterHelper.SetObject(parameter, value);
            else
                ParameterHelper.SetObjectNull(parameter, value);
        }
        else if (field.DbType == FieldType.DateTime)
        {
            if (field.Required)
                ParameterHelper.SetDatetime(parameter, (DateTime)value);
            else
                ParameterHelper.SetDatetimeNull(parameter, (DateTime)value);
        }
        else if (field.DbType is FieldType.String or FieldType.Text)
        {
            if (field.Required)
                ParameterHelper.SetString(parameter, (string)value);
            else
                ParameterHelper.SetStringNull(parameter, (string)value);
        }
        else
            parameter.Value = value ?? DBNull.Value;
    }

    // Reads a value of a change stream into the field at position idField (from 1).
    public override void ReadField(IDataObject obj, short idField, BinaryReader reader)
    {
        // Ids come from WriteObject as position plus one, so id 1 is Unit.Fields[0]; a reference
        // is read as the Int32 id WriteObject wrote, and any type not listed, such as Order.State,
        // is read as Int32.
        var field = Unit.Fields[idField - 1];
        ((ShopObject)obj)[field.Name] = field.IsReference
            ? RefMapper(field).GetObjectOrProxy(reader.ReadInt32())
            : field.DbType switch
            {
                FieldType.String or FieldType.Text => reader.ReadString(),
                FieldType.Decimal or FieldType.Money => reader.ReadDecimal(),
                FieldType.DateTime => reader.ReadDateTime(),
                FieldType.Bool => reader.ReadBoolean(),
                _ => reader.ReadInt32()
            };
    }

    /// <summary>
    /// Through the indexer, null becomes the default of a value field, so nulling Order's Amount
    /// leaves 0m.
    /// </summary>
    public override void NullField(IDataObject obj, short idField)
    {
        ((ShopObject)obj)[Unit.Fields[idField - 1].Name] = null;
    }
}
