/*
 * Row types for the items of hash, set, list, sorted-set and stream keys, and for channel
 * messages. Values are held as raw bytes so binary data is preserved when an item is edited or
 * deleted. Each String property decodes those bytes as UTF-8 for display, with null treated as
 * empty.
 */
using System;
using System.Text;

namespace RedisAssistant.Models
{
    public class HashItem
    {
        public byte[] Name { get; set; }
        public byte[] Value { get; set; }
        /// <summary>
        /// Invalid UTF-8 decodes to replacement characters. That is why the edit code identifies
        /// items by the byte arrays, not by these strings.
        /// </summary>
        public string StringName => Encoding.UTF8.GetString(Name ?? Array.Empty<byte>());
        public string StringValue => Encoding.UTF8.GetString(Value ?? Array.Empty<byte>());
    }

    public class SetItem
    {
        public byte[] Value { get; set; }
        public string StringValue => Encoding.UTF8.GetString(Value ?? Array.Empty<byte>());
    }

    public class ListItem
    {
        /// <summary>
        /// The element's position in the list as loaded; editing and deleting address the element
        /// by this index.
        /// </summary>
        public long Index { get; set; }
        public byte[] Value { get; set; }
        public string StringValue => Encoding.UTF8.GetString(Value ?? Array.Empty<byte>());
    }

    public class ZSetItem
    {
        public double Score { get; set; }
        public byte[] Value { get; set; }
        public string StringValue => Encoding.UTF8.GetString(Value ?? Array.Empty<byte>());

        /// <summary>
        /// Longitude and latitude of a geo member, two decimals; empty when not loaded or not geo.
        /// </summary>
        public string Lon { get; set; } = string.Empty;
        public string Lat { get; set; } = string.Empty;
    }

    public class StreamItem
    {
        public byte[] Id { get; set; }
        public string StringId => Encoding.UTF8.GetString(Id ?? Array.Empty<byte>());

        /// <summary>
        /// The entry's fields as indented JSON.
        /// </summary>
        public string Value { get; set; }
    }

    public class MessageModel
    {
        public string Channel { get; set; }
        public DateTime DateTime { get; set; }
        public string Value { get; set; }
        public int Order { get; set; }
    }

    public class ChannelModel
    {
        public string Name { get; set; }
    }
}
