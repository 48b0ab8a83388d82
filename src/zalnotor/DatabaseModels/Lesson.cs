using WinDatabase.Core;

namespace zalnotor.DatabaseModels
{
    /// <summary>
    /// A lesson's progress; IsSynchronized is false while the LMS has not received it.
    /// </summary>
    public class Lesson : IModel
    {
        public long Id { get; set; }
        public long EnrolmentId { get; set; }
        public long CourseActivityId { get; set; }
        public long EnrolmentActivityId { get; set; }
        public string Course { get; set; }
        public string CourseBase { get; set; }
        public string LessonBase { get; set; }
        public int LessonNumber { get; set; }
        public short Runtime { get; set; }
        public string Host { get; set; }
        public string Parameters { get; set; }
        public string LessonStatus { get; set; }
        public string OldLessonStatus { get; set; }
        public string LessonLocation { get; set; }
        public short ScoreRaw { get; set; }
        public string TotalTime { get; set; }
        public string SessionTime { get; set; }
        /// <summary>
        /// Seconds since 0001-01-01 UTC.
        /// </summary>
        public long LastAccess { get; set; }
        public bool IsSynchronized { get; set; }
    }
}
