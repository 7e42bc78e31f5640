namespace JalriTor.Core.ClubTeam
{
    /// <summary>
    /// The first missing setup step for managed teams, in the order GetSetupReadiness checks them.
    /// </summary>
    public enum ClubTeamSetupReadiness
    {
        Ready,
        NoClubs,
        NoTeams,
        NoTeamsForSport,
        NoEligibleTeams
    }
}
