namespace NeuroServer.Connector
{
    //for sending settings to python
    public class Settings
    {
        /// <summary>
        /// All values are plain ints with no unit stated, so sender and receiver must agree on
        /// units.
        /// </summary>
        public int Windows { get; set; }            //кол-во окон
        public int TimeBetweenShots { get; set; }   //время между выстрелами
        public int BaselineActiveStateTime { get; set; }    //Время сбора базовой активации
        public int BaselineSleepStateTime { get; set; }     //Время сбора базовой пассивности
  }
}
