// Stand-in for the game world that the host's API shows the plugin: the player's ped, vehicles and
// models, with only the members that the plugin calls.
using System;
using System.Collections.Generic;

namespace Rage
{
    public sealed class Ped
    {
        private Vector3 position;
        private Vehicle lastVehicle;
        private uint leaveAt;
        private bool leaving;
        private bool leaveDoorOpen;
        private string animation;
        private uint animationUntil;
        internal uint RagdollUntil;

        internal Ped() => Tasks = new PedTasks(this);

        public Vehicle CurrentVehicle { get; private set; }
        public bool IsDead { get; internal set; }
        public bool IsOnFoot => CurrentVehicle == null;
        public bool CanBePulledOutOfVehicles { get; set; } = true;
        public bool CanFlyThroughWindshields { get; set; } = true;
        public PedTasks Tasks { get; }

        /// <summary>Setting the position of a ped in a vehicle puts it out of the vehicle.</summary>
        public Vector3 Position
        {
            get => position;
            set
            {
                position = value;
                Enter(null);
            }
        }

        public Vector3 FrontPosition => position + new Vector3(0f, 0.5f, 0f);
        public Vector3 RearPosition => position - new Vector3(0f, 0.5f, 0f);

        /// <summary>
        /// Always true in this stub, while RagePluginHook's Exists turns false once the game entity
        /// is no longer valid.
        /// </summary>
        public bool Exists() => true;
        /// <summary>
        /// The atGetIn argument is ignored here, whereas in RagePluginHook a true value also counts
        /// a ped that is still getting into a vehicle.
        /// </summary>
        public bool IsInAnyVehicle(bool atGetIn) => CurrentVehicle != null;

        internal void Enter(Vehicle vehicle)
        {
            lastVehicle = CurrentVehicle ?? lastVehicle;
            CurrentVehicle = vehicle;
            leaving = false;
        }

        internal void Leave(bool doorOpen)
        {
            if (CurrentVehicle == null || leaving)
                return;
            leaving = true;
            leaveDoorOpen = doorOpen;
            leaveAt = Game.GameTime + 1000;
        }

        internal void PlayAnimation(string name, int duration)
        {
            animation = name;
            animationUntil = Game.GameTime + (uint)duration;
        }

        internal void Update()
        {
            if (!leaving || Game.GameTime < leaveAt)
                return;
            CurrentVehicle.DoorOpen = leaveDoorOpen;
            Enter(null);
        }

        internal string Describe()
        {
            var state = new List<string>();
            Vehicle vehicle = CurrentVehicle;
            if (vehicle != null)
                state.Add($"in {vehicle.Model.Name} ({(vehicle.IsCar ? "car" : "bike")}), engine {(vehicle.IsEngineOn ? "on" : "off")}, speed {vehicle.Speed}, health {vehicle.Health}{(leaving ? ", leaving" : "")}");
            else
                state.Add("on foot" + (lastVehicle == null ? "" : $", left {lastVehicle.Model.Name} with its door {(lastVehicle.DoorOpen ? "open" : "closed")}"));
            if (IsDead)
                state.Add("dead");
            if (Game.GameTime < RagdollUntil)
                state.Add("ragdoll");
            if (Game.GameTime < animationUntil)
                state.Add($"animation {animation}");
            state.Add($"CanBePulledOutOfVehicles {CanBePulledOutOfVehicles}, CanFlyThroughWindshields {CanFlyThroughWindshields}");
            return string.Join("; ", state);
        }
    }

    public sealed class PedTasks
    {
        private readonly Ped ped;

        internal PedTasks(Ped ped) => this.ped = ped;

        /// <summary>
        /// Only the dictionary name, animation name and duration are kept. The blend speeds, start
        /// position and flags such as UpperBodyOnly, which shape playback in RagePluginHook, are
        /// ignored.
        /// </summary>
        public void PlayAnimation(AnimationDictionary dictionary, string animationName, int duration, float blendInSpeed, float blendOutSpeed, float startPosition, AnimationFlags flags)
        {
            ped.PlayAnimation($"{dictionary.Name}/{animationName}", duration);
        }

        /// <summary>The ped is out of the vehicle about a second later.</summary>
        public void LeaveVehicle(LeaveVehicleFlags flags) => ped.Leave(flags.HasFlag(LeaveVehicleFlags.LeaveDoorOpen));
    }

    public sealed class Vehicle
    {
        internal Vehicle(string model, bool isCar)
        {
            Model = new Model(model);
            IsCar = isCar;
        }

        public Model Model { get; }
        public bool IsCar { get; }
        public bool IsEngineOn { get; set; } = true;
        public float Speed { get; set; }
        public int Health { get; set; } = 1000;
        internal bool DoorOpen { get; set; }
    }

    public struct Model
    {
        public Model(string name) => Name = name;
        public string Name { get; }
    }

    public sealed class AnimationDictionary
    {
        public AnimationDictionary(string name) => Name = name;
        public string Name { get; }
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public void Normalize()
        {
            float length = (float)Math.Sqrt(X * X + Y * Y + Z * Z);
            if (length > 0f)
                this = this * (1f / length);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 a, float scale) => new Vector3(a.X * scale, a.Y * scale, a.Z * scale);
    }

    public enum GameControl
    {
        Phone = 27,
        VehicleExit = 75
    }

    public enum ControllerButtons
    {
        DPadUp,
        DPadDown,
        DPadLeft,
        DPadRight,
        Start,
        Back,
        LeftThumb,
        RightThumb,
        LeftShoulder,
        RightShoulder,
        A,
        B,
        X,
        Y
    }

    [Flags]
    public enum AnimationFlags
    {
        None = 0,
        UpperBodyOnly = 16,
        SecondaryTask = 32
    }

    [Flags]
    public enum LeaveVehicleFlags
    {
        None = 0,
        LeaveDoorOpen = 256
    }
}
