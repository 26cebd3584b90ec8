namespace TruckParking {
	/// <summary>
	/// Toolbar ids map any size outside these four to Medium.
	/// </summary>
	public enum ParkingAreaSize {
		Small,
		Medium,
		Large,
		Super,
	}

	public enum ParkingAreaStyle {
		Transparent,
		Paved
	}

	public enum ParkingVehicleDirection {
		Off,
		Arrow,
		Reverse,
	}
}
