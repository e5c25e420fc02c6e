/*
 * Checks the lobby's extra seats, seat cameras and invite counter, and drives SeatLayout.Plan
 * directly on hand-made seat transforms. Plan takes existing seats and a number of extras, records
 * the layout it chose in UsedLayout, and fills Placements. Each placement gives the index of its
 * Source seat, a Position and a Turn. PlaceCameras then reads those placements to position extra
 * cameras. MakeSeats, Round and Row build the input seats, each at height 0 with a yaw about the
 * vertical axis.
 */
using System.Collections.Generic;
using System.Linq;
using Cinemachine;
using MoreWizards;
using UnityEngine;
using Xunit;

public class LobbyTests
{
    /// <summary>
    /// This finds the scene's PlayerSeatUpdater after each reset.
    /// </summary>
    private static PlayerSeatUpdater Seats => Object.FindObjectOfType<PlayerSeatUpdater>();
    /// <summary>
    /// It is null when no screen text mentions wizards, as when the counter is hidden.
    /// </summary>
    private static string Label => Game.ScreenTexts().FirstOrDefault(t => t.Contains("wizards"));

    // J3: the menu gets a seat and a seat camera per wizard up to MaxPlayers, in each layout.
    [Fact]
    public void ExtraSeatsAndCamerasInEachLayout()
    {
        var shapes = new Dictionary<string, string>();
        // In every layout, eight wizards must end up with eight seats, eight seated players and
        // eight non-null seat cameras. Auto must resolve to Ring in the menu scene.
        foreach (var mode in new[] { "Auto", "Ring", "SecondRow", "Line" })
        {
            using (Host.Setting("Lobby.SeatLayout", mode))
            {
                Host.Reset();
                Game.SetPlayers(8);
                Assert.Equal(8, Seats.seats.Length);
                Assert.Equal(8, Seats.seated.Count);
                var cameras = Object.FindObjectOfType<MainMenuCameraController>().seatCameras;
                Assert.Equal(8, cameras.Length);
                Assert.All(cameras, c => Assert.NotNull(c));
                Assert.Equal(mode == "Auto" ? "Ring" : mode, SeatLayout.UsedLayout);
                // Only seats past the first four, the added ones, are recorded, so layouts can be
                // compared by where they put extras.
                shapes[mode] = string.Join(" ", Seats.seats.Skip(4).Select(s => s.position.ToString()));
            }
        }
        // Auto matches Ring, while Ring, SecondRow and Line each place the extras differently.
        Assert.Equal(shapes["Auto"], shapes["Ring"]);
        Assert.Equal(3, new[] { shapes["Ring"], shapes["SecondRow"], shapes["Line"] }.Distinct().Count());
        // Ring: round the table at the seats' distance plus the outward offset.
        using (Host.Setting("Lobby.SeatLayout", "Ring")) Host.Reset();
        // The extra seats sit 2.5 from the origin, to three decimals.
        Assert.All(Seats.seats.Skip(4), s => Assert.Equal(2.5f, s.position.magnitude, 3));
    }

    // J4: the counter under Invite Friends follows joins and leaves and says when the lobby is full.
    [Fact]
    public void InviteCounterFollowsThePlayers()
    {
        Host.Reset();
        // With 1 of 8 wizards there are 7 invites left. At one remaining the wording is singular,
        // at eight it reads "lobby full", and it counts back up when players leave.
        Assert.Equal("1/8 wizards  •  7 invites left", Label);
        Game.SetPlayers(7);
        Assert.Equal("7/8 wizards  •  1 invite left", Label);
        Game.SetPlayers(8);
        Assert.Equal("8/8 wizards  •  lobby full", Label);
        Game.SetPlayers(3);
        Assert.Equal("3/8 wizards  •  5 invites left", Label);
        using (Host.Setting("UI.ShowInviteCounter", "false"))
        {
            Host.Reset();
            Assert.Null(Label);
        }
    }

    /// <summary>
    /// One new GameObject is created per tuple, at y = 0, turned by the yaw.
    /// </summary>
    private static Transform[] MakeSeats(params (float x, float z, float yaw)[] seats) => seats.Select(s =>
    {
        var t = new GameObject("seat").transform;
        t.position = new Vector3(s.x, 0f, s.z);
        t.rotation = Quaternion.Euler(0f, s.yaw, 0f);
        return t;
    }).ToArray();

    // Seats on a circle, each facing the centre, at the given angles (degrees, from +x towards +z).
    private static Transform[] Round(params float[] angles) => MakeSeats(angles.Select(a =>
        (2f * Mathf.Cos(a * Mathf.PI / 180f), 2f * Mathf.Sin(a * Mathf.PI / 180f), 270f - a)).ToArray());

    /// <summary>
    /// The result is n seats 1.5 apart along x at z = 0, all with yaw 0, so they face +z.
    /// </summary>
    private static Transform[] Row(int n) => MakeSeats(Enumerable.Range(0, n).Select(i => (1.5f * i, 0f, 0f)).ToArray());

    [Fact]
    public void AutoPicksRingRoundATableAndSecondRowInALine()
    {
        Host.Reset();
        // Seats spread round a circle give Ring, while a straight row gives SecondRow.
        SeatLayout.Plan(Round(45, 135, 225, 315), 2);
        Assert.Equal("Ring", SeatLayout.UsedLayout);
        SeatLayout.Plan(Row(4), 2);
        Assert.Equal("SecondRow", SeatLayout.UsedLayout);
    }

    [Fact]
    public void RingLeavesAVeryWideOpenSideEmpty()
    {
        using (Host.Setting("Lobby.SeatLayout", "Ring"))
        {
            Host.Reset();
            // A shallow arc: round its centre (z = 0.3) the near side is an open gap of about 173 degrees.
            SeatLayout.Plan(MakeSeats((-5f, 0f, 0f), (-1f, 0.6f, 0f), (1f, 0.6f, 0f), (5f, 0f, 0f)), 3);
            // All three extras land beyond the arc's centre, none in the open gap in front of it.
            Assert.Equal(3, SeatLayout.Placements.Count);
            Assert.All(SeatLayout.Placements, p => Assert.True(p.Position.z > 0.3f, p.Position.ToString()));
        }
    }

    [Fact]
    public void SecondRowGoesRoundEverySeatFirstAndAlternatesSides()
    {
        using (Host.Setting("Lobby.SeatLayout", "SecondRow"))
        {
            Host.Reset();
            var seats = Row(4);
            // Six extras over four seats use every seat once (0 to 3) before reusing any (0, 1).
            SeatLayout.Plan(seats, 6);
            var p = SeatLayout.Placements;
            Assert.Equal(new[] { 0, 1, 2, 3, 0, 1 }, p.Select(x => x.Source));
            // Seats face +z: rows go back (-z), the first to the right (+x), the second to the left.
            Assert.True(p[4].Position.z < p[0].Position.z && p[0].Position.z < 0f);
            Assert.True(p[0].Position.x > seats[0].position.x && p[4].Position.x < seats[0].position.x);
        }
    }

    [Fact]
    public void LineContinuesTheRow()
    {
        using (Host.Setting("Lobby.SeatLayout", "Line"))
        {
            Host.Reset();
            // The last seat of Row(4) is at x = 4.5. The extras keep the 1.5 step at 6 and 7.5,
            // each taken from seat 3.
            SeatLayout.Plan(Row(4), 2);
            Assert.Equal(new[] { 6f, 7.5f }, SeatLayout.Placements.Select(p => (float)System.Math.Round(p.Position.x, 3)));
            Assert.All(SeatLayout.Placements, p => Assert.Equal(3, p.Source));
        }
    }

    [Fact]
    public void PlaceCamerasKeepsTheDonorOffsetTurned()
    {
        using (Host.Setting("Lobby.SeatLayout", "Ring"))
        {
            Host.Reset();
            var seats = Round(0, 90, 180, 270);
            // A seat at angle a faces the centre with yaw 270 - a. For example, a = 0 puts the
            // seat at (2, 0, 0) facing -x.
            SeatLayout.Plan(seats, 1);
            var p = SeatLayout.Placements[0];
            var go = new GameObject("cameras");
            var controller = go.AddComponent<MainMenuCameraController>();
            // With four seats, camera 4 is the one for the extra placement. Only the donor camera
            // at the placement's Source seat is given an offset of (0, 1, 0.5) from its seat.
            var cams = new CinemachineVirtualCamera[5];
            for (int i = 0; i < 5; i++) cams[i] = new GameObject("cam").AddComponent<CinemachineVirtualCamera>();
            cams[p.Source].transform.position = seats[p.Source].position + new Vector3(0f, 1f, 0.5f);
            controller.seatCameras = cams;
            SeatLayout.PlaceCameras(controller);
            // The extra camera should sit at the placement position plus the donor's offset
            // rotated by Turn.
            var expected = p.Position + p.Turn * new Vector3(0f, 1f, 0.5f);
            Assert.Equal(0f, (cams[4].transform.position - expected).magnitude, 4);
            // The camera ends at height 1, the donor's height above its seat.
            Assert.Equal(1f, cams[4].transform.position.y, 4);
            // Turn moves the forward direction, so a plainly copied offset would fail the first
            // check.
            Assert.NotEqual(0f, (p.Turn * Vector3.forward - Vector3.forward).magnitude, 2);
        }
    }
}
