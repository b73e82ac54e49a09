using System;
using System.Collections.Generic;
using System.Linq;

namespace parkMonitor.entity
{
    /// <summary>
    ///     表示消息（请求或响应）的抽象类
    /// </summary>
    public abstract class AbstractMessage
    {
        protected AbstractMessage()
        {

        }

    }

    /// <summary>
    /// The constructor creates both data and aNode, so a new instance never holds null for either.
    /// </summary>
    public class NumberMachineMessage : AbstractMessage
    {
        public NumberMachineNode aNode;

        public List<NumberMachineNode> data { get; set; }

        public NumberMachineMessage()
        {
            this.data = new List<NumberMachineNode>();
            this.aNode = new NumberMachineNode();
        }

        public override Boolean Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }

            // Compares exact runtime types, so a subclass instance never equals a base instance
            // even with the same data.
            if (obj == null || obj.GetType() != this.GetType())
            {
                return false;
            }

            NumberMachineMessage other = obj as NumberMachineMessage;

            // Only data takes part in equality, node by node in order; aNode is ignored, and
            // GetHashCode must stay consistent with this.
            return this.data.SequenceEqual(other.data);
        }

        public override int GetHashCode()
        {

            int result = 7;

            // This folds in the hash of each node of data. It depends only on data, which matches
            // Equals.
            return this.data.Aggregate(result, (hash, node) => 31 * hash + node.GetHashCode());
        }

    }

    /// <summary>
    /// 命令：令闸机口 id 的号牌机保存下一张图片
    /// </summary>
    public class Command : AbstractMessage
    {
        public int id;
    }

    /// <summary>
    /// 与web服务器往来的消息
    /// </summary>
    public class MessageUTF8 : AbstractMessage
    {
        public char cmd;
    }
}
