"""
Stand-in for Robot Framework, written from the suite that the recorder writes: the robot command is
robot.run.main.
"""
