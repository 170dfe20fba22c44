/*
 * Turns meter tags into fixed-layout rows of display values. Each subclass copies what it needs
 * from a DataTag when it is built, then hands the copied fields back as an object array for a grid
 * or for printing. DataRow4 rows carry an operative flag and have ten columns; DataRow6 rows have
 * no flag and eight columns. Rows hold only copied strings and flags, so later changes to the tag
 * do not show up in them.
 */
using System;
using System.Linq;
using Galsanor.Meters;

namespace Configurator.API
{
    public abstract class DataRow
    { 
        /// <summary>
        /// Both subclasses put the index and a second copy of the value after the description and
        /// end the row with true, but column positions differ between the two layouts.
        /// </summary>
        public abstract object[] rowValues(int index);
        public abstract object[] rowValuesForPrint(int index, string euValue);
        public abstract (string channel, string name) GetChannelAndName();

        public abstract void MakeValuePrintable();
    }

    public class DataRow4 : DataRow
    {
        string channel;
        string parameter;
        bool oper;
        string value;
        string EU;
        string description;

        public DataRow4(Meter m, DataTag t)        
        {
            channel = t.Channel.Name;
            parameter = t.Name;
            oper = t.Oper;
            // A null tag value becomes an empty string, so value is never null after construction.
            value = t.Value != null ? t.Value.ToString() : "";
            EU = t.EU;
            description = t.Description;
        }

        public override object[] rowValues(int index)
        {
            return new object[] { channel, parameter, oper, value, EU, description, index, value ?? "", oper, true};
        }

        public override object[] rowValuesForPrint(int index, string euValue)
        {
            // The operative flag prints as " *" or blank, and the caller's euValue takes the place
            // of the stored EU.
            return new object[] { channel, parameter, oper ? " *" : "", value, euValue, description, index, value ?? "", oper ? "*" : "", true };
        }

        public override (string channel, string name) GetChannelAndName() => (channel, parameter);

        public override void MakeValuePrintable()
        {
            // Adds a space after every comma, so "1,2,3" becomes "1, 2, 3"; each further call adds
            // one more space after each comma.
            value = value.Replace(",", ", ");
        }
    }

    public class DataRow6 : DataRow
    {
        string channel;
        string parameter;
        string value;
        string EU;
        string description;


        public DataRow6(Meter m, DataTag t)
        {
            channel = t.Channel.Name;
            // For channels other than "0" the channel name that starts the address is cut off to
            // leave the parameter name; for example, channel "1" with address "1101" gives "101".
            parameter = t.Channel.Name == "0" ? t.Address : t.Address.Substring(t.Channel.Name.Length);
            value = t.Value != null ? t.Value.ToString() : "";
            EU = t.EU;
            // Without a tag description, the container with the same ordinal supplies it;
            // SingleOrDefault throws if several containers match, and if none match, reading
            // .Description on the null result throws.
            description = t.Description ?? m.Containers.All.SingleOrDefault(x => x.Ordinal == t.Ordinal).Description;
        }


        public override object[] rowValues(int index)
        {
            return new object[] { channel, parameter, value, EU, description, index, value ?? "", true };
        }

        public override object[] rowValuesForPrint(int index, string euValue)
        {
            return new object[] { channel, parameter, value, euValue, description, index, value ?? "", true };
        }

        public override (string channel, string name) GetChannelAndName() => (channel, parameter);

        public override void MakeValuePrintable()
        {
            value = value.Replace(",", ", ");
        }
    }
}
