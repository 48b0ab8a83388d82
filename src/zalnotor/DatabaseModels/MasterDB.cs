using WinDatabase;

namespace zalnotor.DatabaseModels
{
    /// <summary>
    /// The app's local database: account, LMS answers, lesson progress, runtimes, course files and back downloads.
    /// </summary>
    public class MasterDB : Database
    {
        public Table<Account> TableAccount { get; private set; }
        public Table<Runtime> TableRuntime { get; private set; }
        public Table<Response> TableResponse { get; private set; }
        public Table<Lesson> TableLesson { get; private set; }
        public Table<Downloads> TableDownloads { get; private set; }
        public Table<CourseBase> TableCourseBase { get; private set; }

        private MasterDB(string name, string folder) : base(name, folder)
        {
            TableAccount = OpenTable<Account>();
            TableRuntime = OpenTable<Runtime>();
            TableResponse = OpenTable<Response>();
            TableLesson = OpenTable<Lesson>();
            TableDownloads = OpenTable<Downloads>();
            TableCourseBase = OpenTable<CourseBase>();
        }

        public static MasterDB OpenOrCreateDB(string name, string folder)
        {
            return new MasterDB(name, folder);
        }
    }
}
