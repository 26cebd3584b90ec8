using Mafi.Core.Entities;
using Mafi.Core.Input;

namespace TruckParking {
	/// <summary>
	/// Tool that links a parking area to a building: activated for one area, it turns the building
	/// the player picks into a SetParkingBuildingAssignmentCmd and then deactivates itself.
	/// </summary>
	public sealed class ParkingBuildingPickerInputController : IInputController {
		private readonly IInputScheduler m_inputScheduler;
		private readonly InputControllersManager m_controllersManager;
		private ParkingAreaEntity m_parkingArea;

		public ParkingBuildingPickerInputController(IInputScheduler inputScheduler, InputControllersManager controllersManager) {
			m_inputScheduler = inputScheduler;
			m_controllersManager = controllersManager;
		}

		public void ActivateFor(ParkingAreaEntity parkingArea) {
			m_parkingArea = parkingArea;
			m_controllersManager.ActivateController(this);
		}

		public void Activate() {
		}

		public void Deactivate() {
			m_parkingArea = null;
		}

		/// <summary>
		/// Only entities that take vehicles can be picked; the processor checks the rest.
		/// </summary>
		public bool OnEntityPicked(IEntity entity) {
			if (m_parkingArea == null || entity is not IEntityAssignedWithVehicles building) {
				return false;
			}
			m_inputScheduler.ScheduleInputCmd(new SetParkingBuildingAssignmentCmd(m_parkingArea, building));
			m_controllersManager.DeactivateController(this);
			return true;
		}
	}
}
