namespace CylaRex.Models.Buddy
{
    /// <summary>คำตอบตัวเลือกในเกม</summary>
    public enum FeatureKind { Eyes, Mouth, Ears, Antenna, Hands, Hat, Feet }

    /// <summary>สัญญาณจาก sim (เลียนเซ็นเซอร์ robot)</summary>
    public enum BrainSense { Dark, Obstacle, Poke }

    /// <summary>ตัวละครในนิทาน</summary>
    public enum StoryChar { Cat, Grandpa, Plant, Chick, Teddy }

    /// <summary>ปัญหาแต่ละหน้า</summary>
    public enum StoryProblem { Blocked, Dark, Thief, Fire }

    /// <summary>ลูกเล่นเสริมของช้น</summary>
    public enum PropKind { None, Slider, Color, Note }

    /// <summary>หมวดหุ่นของฉัน</summary>
    public enum RoboPartKind { Eyes, Sense, Arms, Legs, Voice, Heart, Antenna }

    /// <summary>เหตุการณ์ที่หุ่นตรวจจับได้</summary>
    public enum SenseKind { Obstacle, Dark, Stranger, Smoke }
}
