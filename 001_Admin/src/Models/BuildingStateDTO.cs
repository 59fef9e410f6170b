/*
 * Request body for the building PUT: rooms listed per floor, each with a name, humanCount and
 * size.
 */
using System.Collections.Generic;

namespace Admin.Models
{
    public class BuildingStateDTO
    {
        public List<Room> firstFloor;
        public List<Room> secondFloor;
    }

    public class Room
    {
        public string name;
        public int humanCount;
        public int size;
    }
}
