/*
 * Adds nothing to AlignmentAlgorithm, so all requests and event routing come from the base.
 */
namespace Keysight.PhysicsJson.Alignment
{
	using System;
	using JsonNet;
	using Agilent.SAPhysics.Alignment;

	internal class IfFlatnessAlignmentAlgorithm : AlignmentAlgorithm
	{
		public IfFlatnessAlignmentAlgorithm(Guid id, PhysicsJsonServer server) :
			base(id, server)
		{
		}
	}
}
