/*
 * Converts between a dictionary of operations keyed by id and a tree of serialization nodes. Each
 * operation becomes a composite node named "Operation" plus its id, holding a Name node and an
 * Actions node. Each action becomes a node named after its action type, and only fields that
 * differ from zero or None are written. Deserialize restores omitted fields to those same
 * defaults. It rejects top-level nodes with other names and operations that lack a name or
 * actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TaldaNix.Shared;
using TaldaNix.Data;
using TaldaNix.Serialization;

namespace TaldaNix.Types.Serialization
	{
	internal sealed class OperationsNodeAttribute: CompositeNodeAttribute
		{
		private const string cnOperation="Operation";
		private const string cnName="Name";
		private const string cnActions="Actions";
		private const string cnId="Id";
		private const string cnQuote="Quote";
		private const string cnValue="Value";
		private const string cnQtyType="QtyType";
		private const string cnQuantity="Quantity";
		private const string cnStopType="StopType";
		private const string cnSlippage="Slippage";
		private const string cnTrailStart="TrailStart";
		private const string cnTrailOffset="TrailOffset";

		public override List<ObjectNode> Serialize(object obj)
			{
			// The argument must be a Dictionary<int,Operation>. Node names take the id from op.Id,
			// not from the key.
			Dictionary<int,Operation> operations=(Dictionary<int,Operation>)obj;
			List<ObjectNode> nodes=new List<ObjectNode>(operations.Count);
			foreach(Operation op in operations.Values)
				{
				List<ObjectNode> actionNodes=new List<ObjectNode>(op.Actions.Length);
				// Example: Id 17 gives "Operation17". The invariant culture keeps the digits plain
				// for parsing back.
				CompositeNode opNode=new CompositeNode(cnOperation+
					op.Id.ToString("G",CultureInfo.InvariantCulture),3);
				opNode.Subnodes.Add(new SimpleNode(cnName,op.Name));
				opNode.Subnodes.Add(new CompositeNode(cnActions,actionNodes));
				foreach(OwnAction ac in op.Actions)
					{
					CompositeNode acNode=new CompositeNode(ac.Type.ToString());
					// Zero and None values are skipped. Deserialize starts every field at exactly
					// these defaults, so skipping them still round-trips.
					if(ac.Id!=0)acNode.Subnodes.Add(new SimpleNode(cnId,ac.Id));
					if(ac.Quote!=BaseQuote.None)
						{
						acNode.Subnodes.Add(new SimpleNode(cnQuote,
							ac.Quote.ToString()));
						}
					if(ac.Value!=0)acNode.Subnodes.Add(new SimpleNode(cnValue,ac.Value));
					if(ac.QtyType!=QtyType.None)
						{
						acNode.Subnodes.Add(new SimpleNode(cnQtyType,
							ac.QtyType.ToString()));
						}
					if(ac.Quantity!=0)acNode.Subnodes.Add(new SimpleNode(cnQuantity,ac.Quantity));
					// Slippage and the trailing values are written only when a stop type is
					// present; Deserialize reads them whatever the stop type.
					if(ac.StopType!=StopType.None)
						{
						acNode.Subnodes.Add(new SimpleNode(cnStopType,
							ac.StopType.ToString()));
						if(ac.Slippage!=0)
							acNode.Subnodes.Add(new SimpleNode(cnSlippage,ac.Slippage));
						if(ac.TrailStart!=0)
							acNode.Subnodes.Add(new SimpleNode(cnTrailStart,ac.TrailStart));
						if(ac.TrailOffset!=0)
							acNode.Subnodes.Add(new SimpleNode(cnTrailOffset,ac.TrailOffset));
						}
					actionNodes.Add(acNode);
					}
				nodes.Add(opNode);
				}
			return nodes;
			}

		public override object Deserialize(List<ObjectNode> nodes)
			{
			Dictionary<int,Operation> operations=new Dictionary<int,Operation>(nodes.Count);
			// Every top-level node is cast to CompositeNode. Any name not starting with
			// "Operation" raises FormatException.
			foreach(CompositeNode node in nodes)
				if(node.Name.StartsWith(cnOperation))
					{
					// The suffix after "Operation" must parse as an int. An id that repeats makes
					// Add throw.
					Quid opId=new Quid(int.Parse(node.Name.Substring(cnOperation.Length)));
					string opName=null;
					OwnAction[] actions=null;
					// Subnode names other than Name and Actions are ignored. If Actions appears
					// twice, the later one replaces the array.
					foreach(ObjectNode subnode in node.Subnodes)
						switch(subnode.Name)
							{
							case cnName:
								opName=((SimpleNode)subnode).Value;
								break;
							case cnActions:
								CompositeNode actionsNode=(CompositeNode)subnode;
								actions=new OwnAction[actionsNode.Subnodes.Count];
								for(int i=0; i<actionsNode.Subnodes.Count; ++i)
									{
									CompositeNode acNode=(CompositeNode)actionsNode.Subnodes[i];
									// Enum.Parse throws ArgumentException for a node name that is
									// not an ActionType member; the same applies to the quote,
									// quantity and stop type values below.
									ActionType acType=(ActionType)Enum.Parse(typeof(ActionType),
										acNode.Name);
									int acId=0;
									BaseQuote acQuote=BaseQuote.None;
									int acValue=0;
									QtyType acQtyType=QtyType.None;
									int acQuantity=0;
									StopType acStopType=StopType.None;
									int acSlippage=0, acTrailStart=0, acTrailOffset=0;
									// Action fields must be simple nodes, and names not listed
									// below are skipped.
									foreach(SimpleNode sn in acNode.Subnodes)
										switch(sn.Name)
											{
											case cnId:
												acId=sn.ToInt32();
												break;
											case cnQuote:
												acQuote=(BaseQuote)Enum.Parse(typeof(BaseQuote),sn.Value);
												break;
											case cnValue:
												acValue=sn.ToInt32();
												break;
											case cnQtyType:
												acQtyType=(QtyType)Enum.Parse(typeof(QtyType),sn.Value);
												break;
											case cnQuantity:
												acQuantity=sn.ToInt32();
												break;
											case cnStopType:
												acStopType=(StopType)Enum.Parse(typeof(StopType),sn.Value);
												break;
											case cnSlippage:
												acSlippage=sn.ToInt32();
												break;
											case cnTrailStart:
												acTrailStart=sn.ToInt32();
												break;
											case cnTrailOffset:
												acTrailOffset=sn.ToInt32();
												break;
											}
									// For these action types, an Absolute quote read from the data
									// becomes Stated. Other action types keep Absolute as read.
									switch(acType)
										{
										case ActionType.Buy:
										case ActionType.Sell:
										case ActionType.Upsize:
										case ActionType.Close:
										case ActionType.Kill:
										case ActionType.Cancel:
											if(acQuote==BaseQuote.Absolute)
												acQuote=BaseQuote.Stated;
											break;
										}
									actions[i]=new OwnAction(acType,acId,acQuote,acValue,acQtyType,
										acQuantity,acStopType,acSlippage,acTrailStart,
										acTrailOffset);
									}
								break;
							}
					// An Actions node with no children yields an empty array and is accepted; only
					// a missing Name or Actions node throws.
					if(opName==null || actions==null)
						throw new System.MissingMemberException();
					operations.Add(opId,new Operation(opId,opName,actions));
					}
				else throw new System.FormatException();
			return operations;
			}
		}
	}
