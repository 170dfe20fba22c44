using DevExpress.XtraTreeList.Nodes.Operations;
using DevExpress.XtraTreeList.Nodes;
using Galsanor.Core;

namespace Galsanor.DAS.UI
{
	/// <summary>
	/// Операция свертывания всех дочерних узлов
	/// </summary>
	public class CollapseAllChildrenOperation : TreeListOperation
	{
		private TreeListNode processedNode;
		private bool isProcessedNodeVisited = false;
        
        /// <summary>
        /// Конструктор операции свертывания всех дочерних узлов
        /// </summary>
        /// <param name="processedNode">Узел, ветвь которого сворачивается</param>
		public CollapseAllChildrenOperation(TreeListNode processedNode)
		{
			this.processedNode = processedNode;
		}

		/// <summary>
		/// False lets NeedsVisitChildren restrict the walk to the path to the chosen branch.
		/// </summary>
		public override bool NeedsFullIteration
		{
			get { return false; }
		}

		public override void Execute(TreeListNode node)
		{
			// Only the chosen node and its descendants are collapsed; every other node keeps its
			// state.
			if(node.HasAsParent(this.processedNode) || node == this.processedNode)
				node.Expanded = false;
		}

		public override bool NeedsVisitChildren(TreeListNode node)
		{
			if(!node.HasChildren)
				return false;
			// Ancestors of the chosen node are visited too, because the walk starts at the root
			// and must pass through them to reach the branch.
			return (node == this.processedNode) || node.HasAsParent(this.processedNode) || 
				processedNode.HasAsParent(node);
		}

		public override bool CanContinueIteration(TreeListNode node)
		{
			if(!this.isProcessedNodeVisited)
				return true;
			return (node == this.processedNode) || node.HasAsParent(this.processedNode);
		}
	}

	/// <summary>
	/// Состояние флажка
	/// </summary>
	public enum BoxState
	{
        /// <summary>
        /// Неопределено
        /// </summary>
		Undefined = -1,
        /// <summary>
        /// Не отмечен
        /// </summary>
		Unchecked = 0,
        /// <summary>
        /// Отмечен
        /// </summary>
		Checked,
        /// <summary>
        /// Серый выбор
        /// </summary>
		Grayed
	}
}
