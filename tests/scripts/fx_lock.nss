// Locks the player's camera pitch, distance and direction.
void main()
{
    LockCameraPitch(OBJECT_SELF, 1);
    LockCameraDistance(OBJECT_SELF, 1);
    LockCameraDirection(OBJECT_SELF, 1);
}
