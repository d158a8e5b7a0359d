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

    /// <summary>เหตุการณ์ที่หุ่นตรวจจับได้</summary>
    public enum SenseKind { Obstacle, Dark, Stranger, Smoke }
}
