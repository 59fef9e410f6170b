/*
 * Holds the occupancy of a fixed set of rooms on two floors, as either the automatic or the manual
 * state of the building. The rooms and their sizes are parsed from a built-in table into two
 * dictionaries keyed by room name, and each room starts with nobody in it. The state is written in
 * two shapes: GetState groups rooms by floor, which is the shape SetState reads back, while
 * GetRoomsState and GetClientState give one flat list. SetRoomHumanCount and GetRoomHumanCount
 * look a room up by name on either floor.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Admin.Services.SubStateManagers
{
    public class BuildingState : ISubState
    {
        private class Room
        {
            /// <summary>
            /// Used for the built-in table, so every room starts with a count of zero.
            /// </summary>
            public Room(string name, int size)
            {
                Name = name;
                Size = size;
                HumanCount = 0;
            }

            public Room(string name, int size, int humanCount)
            {
                Name = name;
                Size = size;
                HumanCount = humanCount;
            }

            public string Name{ get; }

            public int Size { get; }

            public int HumanCount { get; set; }

            public override string ToString()
            {
                // For example, room 1004 with nobody in it prints as Room '1004' - 0/35.
                return string.Format("Room '{0}' - {1}/{2}", Name, HumanCount, Size);
            }

            public JObject GetAsJson()
            {
                return JObject.FromObject(new
                {
                    name = Name,
                    size = Size,
                    humanCount = HumanCount
                });
            }

        }

        /// <summary>
        /// Fixed at construction; the managers keep one automatic and one manual instance and
        /// switch between them.
        /// </summary>
        public bool IsAutomatic { get; }

        /// <summary>
        /// Keyed by the same text as each Room's Name, so the dictionary a name is found in gives
        /// its floor.
        /// </summary>
        private Dictionary<string, Room> _firstFloor;
        private Dictionary<string, Room> _secondFloor;

        public BuildingState(bool isAutomaticState)
        {
            IsAutomatic = isAutomaticState;
            InitializeFromJson();
        }

        private void InitializeFromJson()
        {

            // Json.NET accepts the unquoted keys and trailing commas; each property name becomes
            // the room name as a string, for example "1004", and its value becomes the size, 35.
            JObject roomSizes = JObject.Parse(
            @"{
                firstFloor: {
                    1004: 35,
                    1005: 35,
                    1006: 35,
                    1007: 35,
                    1008: 33,
                    1017: 36,
                    1018: 70,
                    1019: 71,
                    1020: 71,
                    1021: 117,
                    1022: 40,
                    1024: 24,
                    1025: 24,
                    1026: 24,
                    1037: 256,
                },
                secondFloor: {
                    2003: 25,
                    2004: 40,
                    2005: 25,
                    2006: 25,
                    2017: 35,
                    2020: 30,
                    2021: 25,
                    2029: 24,
                    2030: 24,
                    2034: 30,
                    2035: 30,
                    2039: 30,
                    2040: 30,
                    2045: 28,
                    2046: 57,
                    2047: 28,
                    2048: 57,
                    2049: 22,
                }
            }");
            
            _firstFloor = new Dictionary<string, Room>();
            foreach (var item in ((JObject)roomSizes.GetValue("firstFloor")).Properties())
            {
                // The value is cast to int as the size; Add throws if a name repeats within a
                // floor.
                _firstFloor.Add(item.Name, new Room(item.Name, (int) item.Value));
            }
            _secondFloor = new Dictionary<string, Room>();
            foreach (var item in ((JObject)roomSizes.GetValue("secondFloor")).Properties())
            {
                _secondFloor.Add(item.Name, new Room(item.Name, (int)item.Value));
            }
        }

        /// <summary>
        /// Gives the floor-grouped shape
        /// {"type":"building","manual":...,"state":{"firstFloor":[...],"secondFloor":[...]}};
        /// SwitchToManual passes this to SetState to copy the rooms into the manual state.
        /// </summary>
        public JObject GetState()
        {
            JObject floors = new JObject();

            var firstFloorJson = new JArray();
            foreach (Room room in _firstFloor.Values)
            {
                firstFloorJson.Add(JObject.FromObject(new
                {
                    name = room.Name,
                    humanCount = room.HumanCount,
                    size = room.Size
                }));
            }
            floors["firstFloor"] = firstFloorJson;

            var secondFloorJson = new JArray();
            foreach (Room room in _secondFloor.Values)
            {
                secondFloorJson.Add(JObject.FromObject(new
                {
                    name = room.Name,
                    humanCount = room.HumanCount,
                    size = room.Size
                }));
            }
            floors["secondFloor"] = secondFloorJson;

            return JObject.FromObject(new
            {
                type = "building",
                manual = !IsAutomatic,
                state = floors
            });
        }

        /// <summary>
        /// Clients receive the flat list form, not the floor-grouped form of GetState.
        /// </summary>
        public JObject GetClientState()
        {
            return GetRoomsState();
        }
        /// <summary>
        /// Expects the GetState shape, {"state":{"firstFloor":[...],"secondFloor":[...]}}; other
        /// keys are ignored. It replaces every room, so rooms missing from the input are dropped.
        /// </summary>
        public void SetState(JObject state)
        {
            _firstFloor = new Dictionary<string, Room>();
            // Each dictionary is replaced before its input is read, so if reading throws, that
            // floor stays empty or partly filled; a repeated room name makes Add throw.
            foreach (var item in (JArray)state["state"]["firstFloor"])
            {
                _firstFloor.Add((string)item["name"], new Room((string)item["name"], (int)item["size"], (int)item["humanCount"]));
            }
            _secondFloor = new Dictionary<string, Room>();
            foreach (var item in (JArray)state["state"]["secondFloor"])
            {
                _secondFloor.Add((string)item["name"], new Room((string)item["name"], (int)item["size"], (int)item["humanCount"]));
            }
        }

        /// <summary>
        /// First-floor rooms come before second-floor rooms, each floor in its dictionary's
        /// enumeration order.
        /// </summary>
        public JArray GetRoomList()
        {
            JArray roomList = new JArray();
            foreach (var room in _firstFloor.Values)
            {
                roomList.Add(room.GetAsJson());
            }
            foreach (var room in _secondFloor.Values)
            {
                roomList.Add(room.GetAsJson());
            }
            return roomList;
        }

        public JObject GetRoomsState()
        {
            return JObject.FromObject(new
            {
                type = "building",
                manual = !IsAutomatic,
                state = GetRoomList()
            });
        }

        /// <summary>
        /// Returns false and changes nothing when the name is on neither floor, for example "9999";
        /// otherwise the count is stored as given.
        /// </summary>
        public bool SetRoomHumanCount(string roomName, int humanCount)
        {
            Room room = GetRoomFromName(roomName);
            if (room != null)
            {
                room.HumanCount = humanCount;
                return true;
            }
            return false;

        }
        /// <summary>
        /// Returns the room's {"name","size","humanCount"} object, or null for an unknown name.
        /// </summary>
        public JObject GetRoomHumanCount(string roomName)
        {
            Room room = GetRoomFromName(roomName);
            if (room == null)
                return null;
            return room.GetAsJson();
        }

        /// <summary>
        /// The first floor is searched first, so if SetState ever put one name on both floors, the
        /// first-floor room would be the one returned.
        /// </summary>
        private Room GetRoomFromName(string roomName)
        {
            if (_firstFloor.ContainsKey(roomName))
            {
                return _firstFloor[roomName];
            }
            else if (_secondFloor.ContainsKey(roomName))
            {
                return _secondFloor[roomName];
            }
            return null;
        }
    }
}
