namespace StationShip
{
    /// <summary>How a moving ship carries its riders (the RideMethod pref, 0 to 2): A on the game's own
    /// ground, a dynamic body driven by velocity; B the same step's whole move shifted onto the rider
    /// and the cargo; C a plain kinematic move, with the seats holding the riders.</summary>
    internal enum RideMethod { A_GameGround, B_SameStepShift, C_Seats }
}
