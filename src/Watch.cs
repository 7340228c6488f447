/*
 * Name and statement of one watch expression, both fixed when it is constructed.
 */
using System;

namespace CalnoLix {
    public class Watch {
        public String Name { get; }
        public String Statement { get; }

        public Watch(String name, String statement) {
            this.Name = name;
            this.Statement = statement;
        }
    }
}
